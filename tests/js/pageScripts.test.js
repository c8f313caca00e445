// The page scripts that WebViewTools calls, in a DOM (jsdom), as the program injects them
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const sources = path.join(__dirname, '..', '..', 'solvetra', 'src', 'solvetra');
const eTaxScripts = fs.readFileSync(path.join(sources, 'projects', 'eTaxOffice', 'ETaxScripts.js'), 'utf8');
const loginScripts = fs.readFileSync(path.join(sources, 'classes', 'WebActivity', 'Login', 'LoginScripts.js'), 'utf8');

function page(html) {
    const dom = new JSDOM('<!DOCTYPE html><body>' + html + '</body>', { runScripts: 'outside-only' });
    const posted = [];
    dom.window.chrome = { webview: { postMessage: (message) => posted.push(message) } };
    dom.window.eval(eTaxScripts);
    dom.window.eval(loginScripts);
    return { window: dom.window, document: dom.window.document, posted };
}

test('setValueInDynamicInput sets the input inside the element and fires its events', () => {
    const { window, document } = page('<div id="pit/a"><input></div>');
    const fired = [];
    ['input', 'change', 'blur'].forEach((name) => document.querySelector('input').addEventListener(name, () => fired.push(name)));

    assert.strictEqual(window.eval('calviTro.setValueInDynamicInput("pit\\\\/a", "JAN")'), 'JAN');
    assert.strictEqual(document.querySelector('input').value, 'JAN');
    assert.deepStrictEqual(fired, ['input', 'change', 'blur']);
    assert.strictEqual(window.calviTro.setValueInDynamicInput('missing', 'X'), null);
});

test('the drop-downs choose the option by its upper-cased text', () => {
    const { window, document } = page('<select id="urzad"><option value="">-</option>' +
        '<option value="1432">Urząd Skarbowy Warszawa - Bemowo</option></select>');

    assert.strictEqual(window.calviTro.setValueInDynamicInputListBox('urzad', 'URZĄD SKARBOWY WARSZAWA-BEMOWO'), 'URZĄD SKARBOWY WARSZAWA-BEMOWO');
    assert.strictEqual(document.querySelector('select').value, '1432');
    assert.strictEqual(window.calviTro.setValueInDynamicInput3EForm('urzad', 'URZĄD SKARBOWY WARSZAWA - BEMOWO'), 'URZĄD SKARBOWY WARSZAWA - BEMOWO');
    assert.strictEqual(window.calviTroLogin.setSelectOption('#urzad', 'nieznany'), false);
});

test('checkDynamicContent finds an element by attribute or by all of its classes', () => {
    const { window } = page('<div data-testid="next-step"></div><div class="new-message-container warning-modal set-focus"></div>');

    assert.strictEqual(window.calviTro.checkDynamicContent('data-testid', 'next-step'), true);
    assert.strictEqual(window.calviTro.checkDynamicContent('data-testid', 'other'), false);
    assert.strictEqual(window.calviTro.checkDynamicContent('class', 'warning-modal new-message-container'), true);
    assert.strictEqual(window.calviTro.checkDynamicContent('class', 'new-message-container missing'), false);
});

test('clickButton clicks the button inside the element; addClickListener posts its message once', () => {
    const { window, document, posted } = page('<div data-testid="send"><button>Wyślij</button></div>');
    let clicks = 0;
    document.querySelector('button').addEventListener('click', () => clicks++);

    assert.strictEqual(window.calviTro.addClickListener('data-testid', 'send', 'sendButtonClicked'), true);
    assert.strictEqual(window.calviTro.addClickListener('data-testid', 'send', 'sendButtonClicked'), true);
    assert.strictEqual(window.calviTro.clickButton('data-testid', 'send'), true);

    assert.strictEqual(clicks, 1);
    assert.deepStrictEqual(posted, ['sendButtonClicked']);
    assert.strictEqual(window.calviTro.clickButton('data-testid', 'missing'), false);
});

test('executeMethod keeps the result of an asynchronous function for isCompleted and getResult', async () => {
    const { window, document } = page('<input id="username">');
    let entered = false;
    document.querySelector('input').addEventListener('keydown', (e) => { entered = e.key === 'Enter'; });

    window.eval('calviTro.executeMethod("setValueInInputBySelector", "uid-1", ...["input#username", "jan", "", true, ""])');
    assert.strictEqual(window.calviTro.isCompleted('uid-1'), false);
    await new Promise((resolve) => setTimeout(resolve, 50));

    assert.strictEqual(window.calviTro.isCompleted('uid-1'), true);
    assert.strictEqual(window.calviTro.getResult('uid-1'), 'jan');
    assert.strictEqual(entered, true);
});

test('checkUploadedFiles lists the attachments with their warnings', () => {
    const { window } = page('<ul class="attachments"><li><span class="file-name">pismo.pdf</span></li>' +
        '<li><span class="file-name">skan.jpg</span><span class="warning">Plik zawiera wirusa</span></li></ul>');

    assert.deepStrictEqual(JSON.parse(window.calviTro.checkUploadedFiles()), [
        { file: 'pismo.pdf', hasWarning: false, warningContent: '' },
        { file: 'skan.jpg', hasWarning: true, warningContent: 'Plik zawiera wirusa' }
    ]);
});

test('loading the scripts again keeps them working, with one back button that posts goBack', () => {
    const { window, document, posted } = page('<div id="a"><input></div>');
    const calviTro = window.calviTro;
    window.calviTroLogin.createBackButton();

    window.eval(eTaxScripts);
    window.eval(loginScripts);
    window.calviTroLogin.createBackButton();

    assert.strictEqual(window.calviTro, calviTro);
    assert.strictEqual(window.calviTro.setValueInDynamicInput('a', 'X'), 'X');
    assert.strictEqual(document.querySelectorAll('#calvitro-back-button').length, 1);
    document.querySelector('#calvitro-back-button').click();
    assert.deepStrictEqual(posted, ['goBack']);
    assert.strictEqual(window.calviTroLogin.hideBackButton(), true);
    assert.strictEqual(document.querySelector('#calvitro-back-button').style.display, 'none');
});
