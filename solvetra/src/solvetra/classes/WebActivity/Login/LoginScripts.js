// calviTroLogin: the actions of StandardLogin on the log-in pages. Injected after every navigation,
// so loading it again keeps the object already on the page.
(function () {
    if (window.calviTroLogin) {
        return;
    }

    var backButtonId = 'calvitro-back-button';

    window.calviTroLogin = {
        // a "Wstecz" button that asks the program to go back
        createBackButton: function () {
            if (!document.getElementById(backButtonId)) {
                var button = document.createElement('button');
                button.id = backButtonId;
                button.type = 'button';
                button.textContent = 'Wstecz';
                button.style.cssText = 'position:fixed;bottom:20px;left:20px;z-index:99999;padding:8px 16px;';
                button.addEventListener('click', function () {
                    window.chrome.webview.postMessage('goBack');
                });
                document.body.appendChild(button);
            }
            return true;
        },
        hideBackButton: function () {
            var button = document.getElementById(backButtonId);
            if (button) {
                button.style.display = 'none';
            }
            return true;
        },
        // in the select at selector, the option whose value or text is value
        setSelectOption: function (selector, value) {
            var select = document.querySelector(selector);
            var option = select && Array.from(select.options).find(function (o) {
                return o.value === value || o.text.trim() === value;
            });
            if (!option) {
                return false;
            }
            Object.getOwnPropertyDescriptor(HTMLSelectElement.prototype, 'value').set.call(select, option.value);
            select.dispatchEvent(new Event('input', { bubbles: true }));
            select.dispatchEvent(new Event('change', { bubbles: true }));
            return select.value === option.value;
        },
        ClickOnLinkInDiv: function (attribute, value) {
            var element = Array.from(document.querySelectorAll('[' + attribute + ']')).find(function (e) {
                return e.getAttribute(attribute) === value;
            });
            var link = element && element.querySelector('a');
            if (!link) {
                return false;
            }
            link.click();
            return true;
        }
    };
})();
