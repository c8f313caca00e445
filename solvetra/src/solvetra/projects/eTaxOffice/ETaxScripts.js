// calviTro: the actions that WebViewTools does on the portals' pages (e-Urząd Skarbowy, CEIDG, e-Doręczenia).
// Injected after every navigation, so loading it again keeps the object already on the page.
(function () {
    if (window.calviTro) {
        return;
    }

    // the id as WebViewTools sends it: "/" escaped for a CSS id selector
    function unescapeId(id) {
        return String(id).replace(/\\(.)/g, '$1');
    }

    // (attribute, value): the elements whose attribute has that value; for "class", those having all the classes
    function findAll(attribute, value, root) {
        root = root || document;
        if (attribute === 'class') {
            return Array.from(root.getElementsByClassName(value));
        }
        value = unescapeId(value);
        return Array.from(root.querySelectorAll('[' + attribute + ']'))
            .filter(function (element) { return element.getAttribute(attribute) === value; });
    }

    function find(attribute, value, root) {
        return findAll(attribute, value, root)[0] || null;
    }

    function byId(id) {
        return document.getElementById(unescapeId(id));
    }

    function eForm() {
        return document.querySelector('form');
    }

    function field(element, selector) {
        if (!element || element.matches(selector)) {
            return element;
        }
        return element.querySelector(selector);
    }

    // sets the value as a user would, so that the page's framework takes it
    function setNativeValue(element, value) {
        var prototype = element instanceof HTMLTextAreaElement ? HTMLTextAreaElement.prototype
            : element instanceof HTMLSelectElement ? HTMLSelectElement.prototype : HTMLInputElement.prototype;
        Object.getOwnPropertyDescriptor(prototype, 'value').set.call(element, value);
        ['input', 'change', 'blur'].forEach(function (name) {
            element.dispatchEvent(new Event(name, { bubbles: true }));
        });
    }

    function setValue(element, value) {
        if (!element) {
            return null;
        }
        element.focus();
        setNativeValue(element, value);
        return element.value;
    }

    function chooseOption(select, value, normalize) {
        if (!select) {
            return null;
        }
        var option = Array.from(select.options).find(function (o) { return normalize(o.text) === value; });
        if (option) {
            setNativeValue(select, option.value);
        }
        var selected = select.options[select.selectedIndex];
        return selected ? normalize(selected.text) : null;
    }

    function text(element) {
        return (element.textContent || '').replace(/\s+/g, ' ').trim();
    }

    function click(element) {
        if (!element) {
            return false;
        }
        element.click();
        return true;
    }

    function labelOf(input) {
        var label = (input.id && document.querySelector('label[for="' + input.id + '"]')) || input.closest('label');
        return label ? text(label) : '';
    }

    function overlay(id, style) {
        var element = document.getElementById(id);
        if (!element) {
            element = document.createElement('div');
            element.id = id;
            document.body.appendChild(element);
        }
        element.style.cssText = style;
        return element;
    }

    function remove(id) {
        var element = document.getElementById(id);
        if (element) {
            element.remove();
        }
    }

    var results = {};

    window.getValueFromRadioEForm = function (attribute, id) {
        var radio = field(find(attribute, id), 'input[type="radio"]');
        return !!radio && radio.checked;
    };

    window.calviTro = {
        checkElementExistBySelector: function (selector) {
            return document.querySelector(selector) !== null;
        },
        checkDynamicContentBySelector: function (selector) {
            return document.querySelector(selector) !== null;
        },
        checkDynamicContent: function (attribute, value) {
            return find(attribute, value) !== null;
        },
        checkDynamicContentEForm: function (attribute, value) {
            return !!eForm() && find(attribute, value, eForm()) !== null;
        },
        waitForEForm: function () {
            return document.readyState === 'complete' && !!eForm() && !!eForm().querySelector('input, select, textarea');
        },
        hasErrors: function () {
            return document.querySelector('[aria-invalid="true"]') !== null;
        },
        checkButtonExistsByText: function (value) {
            return Array.from(document.querySelectorAll('button, [role="button"]')).some(function (b) { return text(b) === value; });
        },
        checkHeaderExistsByTextInDiv: function (value) {
            return Array.from(document.querySelectorAll('div h1, div h2, div h3, div h4, div h5, div h6')).some(function (h) { return text(h) === value; });
        },

        setValueInDynamicInput: function (id, value) {
            return setValue(field(byId(id), 'input, textarea'), value);
        },
        setValueInDynamicInputEForm: function (id, value) {
            return setValue(field(byId(id), 'input, textarea'), value);
        },
        setValueInDynamicInputListBox: function (id, value) {
            return chooseOption(field(byId(id), 'select'), value, function (t) {
                return t.replace(/ - /g, '-').replace(/  /g, ' ').trim().toUpperCase();
            });
        },
        setValueInDynamicInput3EForm: function (id, value) {
            return chooseOption(field(byId(id), 'select'), value, function (t) { return t.trim().toUpperCase(); });
        },
        setValueInInput: function (name, attribute, value) {
            return setValue(field(find(attribute, name), 'input'), value);
        },
        setValueInInputEform: function (name, attribute, value) {
            return setValue(field(find(attribute, name, eForm() || document), 'input'), value);
        },
        insertTextIntoTextarea: function (attribute, name, value) {
            return setValue(field(find(attribute, name), 'textarea'), value);
        },
        insertTextIntoTextareaEForm: function (attribute, name, value) {
            return setValue(field(find(attribute, name, eForm() || document), 'textarea'), value);
        },
        setDateInInput: function (id, date, attribute) {
            return setValue(field(find(attribute, id), 'input'), date) === date;
        },
        setDateInInputEForm: function (id, date, attribute) {
            return setValue(field(find(attribute, id, eForm() || document), 'input'), date) === date;
        },
        setValueInRadioEForm: function (attribute, id) {
            var radio = field(find(attribute, id), 'input[type="radio"]');
            if (radio && !radio.checked) {
                radio.click();
            }
        },
        checkCheckboxesByLabel: function (attribute, fieldset, labels) {
            var container = find(attribute, fieldset);
            if (!container) {
                return false;
            }
            var checked = Array.from(container.querySelectorAll('input[type="checkbox"]')).filter(function (checkbox) {
                if (labels.indexOf(labelOf(checkbox)) < 0) {
                    return false;
                }
                if (!checkbox.checked) {
                    checkbox.click();
                }
                return checkbox.checked;
            });
            return checked.length === labels.length;
        },

        clickButton: function (attribute, id) {
            return click(field(find(attribute, id), 'button'));
        },
        clickButtonEForm: function (attribute, id) {
            return click(field(find(attribute, id, eForm() || document), 'button'));
        },
        clickButtonDirectly: function (attribute, value) {
            return click(find(attribute, value));
        },
        clickOnDiv: function (attribute, id) {
            return click(find(attribute, id));
        },
        clickOnElement: function (attribute, value) {
            return click(find(attribute, value));
        },
        clickElementBySelector: function (selector) {
            return document.querySelector(selector);
        },
        clickByText: function (value) {
            // the innermost element with that text
            var matching = Array.from(document.body.querySelectorAll('*')).filter(function (e) { return text(e) === value; });
            return click(matching[matching.length - 1]);
        },
        changeContextByNip: function (nip) {
            var entry = Array.from(document.querySelectorAll('ul li')).find(function (li) { return text(li).indexOf(nip) > -1; });
            return click(entry && (entry.querySelector('button, a') || entry));
        },
        addClickListener: function (attribute, id, message) {
            var element = find(attribute, id);
            if (!element) {
                return false;
            }
            if (element.getAttribute('data-calvitro-message') !== message) {
                element.setAttribute('data-calvitro-message', message);
                element.addEventListener('click', function () {
                    window.chrome.webview.postMessage(message);
                });
            }
            return true;
        },

        showLoadingMessage: function (message) {
            overlay('calvitro-loading', 'position:fixed;top:0;left:0;width:100%;height:100%;z-index:99999;' +
                'background:rgba(255,255,255,0.85);display:flex;align-items:center;justify-content:center;font-size:24px;')
                .textContent = message;
        },
        hideLoadingMessage: function () {
            remove('calvitro-loading');
        },
        showTopMessage: function (html, isError) {
            overlay('calvitro-top-message', 'position:fixed;top:0;left:0;width:100%;padding:15px;z-index:99998;' +
                'font-weight:bold;text-align:center;color:#fff;background:' + (isError ? '#d32f2f' : '#8EBB13'))
                .innerHTML = html;
        },
        hideTopMessage: function () {
            remove('calvitro-top-message');
        },
        showTooltip: function (message, id, attribute) {
            var element = find(attribute, id);
            if (!element) {
                return false;
            }
            var note = element.nextElementSibling;
            if (!note || note.className !== 'calvitro-tooltip') {
                note = document.createElement('div');
                note.className = 'calvitro-tooltip';
                note.style.cssText = 'color:#1a4d8f;font-size:12px;margin:4px 0;';
                element.insertAdjacentElement('afterend', note);
            }
            note.textContent = message;
            return true;
        },

        uploadFileToWebView: function (name, base64) {
            var input = document.querySelector('input[type="file"]');
            if (!input) {
                return false;
            }
            var bytes = Uint8Array.from(atob(base64), function (c) { return c.charCodeAt(0); });
            var transfer = new DataTransfer();
            transfer.items.add(new File([bytes], name));
            input.files = transfer.files;
            input.dispatchEvent(new Event('change', { bubbles: true }));
            return true;
        },
        // the attachments that the form lists: [{ file, hasWarning, warningContent }] as JSON
        checkUploadedFiles: function () {
            var items = document.querySelectorAll('[class*="attachment"] li, li[class*="attachment"], [class*="file-item"]');
            return JSON.stringify(Array.from(items).map(function (item) {
                var name = item.querySelector('[class*="name"]');
                var warning = item.querySelector('[class*="warning"], [role="alert"]');
                return {
                    file: name ? text(name) : text(item).replace(warning ? text(warning) : '', '').trim(),
                    hasWarning: !!warning,
                    warningContent: warning ? text(warning) : ''
                };
            }));
        },

        // runs calviTro[name](...params), which may return a Promise, and keeps its result under uid
        executeMethod: function (name, uid) {
            var params = Array.prototype.slice.call(arguments, 2);
            delete results[uid];
            Promise.resolve()
                .then(function () { return window.calviTro[name].apply(window.calviTro, params); })
                .then(function (result) { results[uid] = { value: result }; },
                    function (error) { results[uid] = { value: String(error) }; });
        },
        isCompleted: function (uid) {
            return results.hasOwnProperty(uid);
        },
        getResult: function (uid) {
            var result = results[uid].value;
            delete results[uid];
            return result === undefined || result === null ? '' : String(result);
        },

        setValueInInputBySelector: function (selector, value, waitForSelectorReload, pressEnter, triggerEvent) {
            var input = document.querySelector(unescapeId(selector));
            setValue(input, value);
            var wait = Promise.resolve();
            if (waitForSelectorReload) {
                wait = waitFor(function () { return document.querySelector(waitForSelectorReload); });
            }
            return wait.then(function () {
                if (pressEnter) {
                    ['keydown', 'keypress', 'keyup'].forEach(function (type) {
                        input.dispatchEvent(new KeyboardEvent(type, { key: 'Enter', code: 'Enter', keyCode: 13, bubbles: true }));
                    });
                }
                if (triggerEvent) {
                    input.dispatchEvent(new Event(triggerEvent, { bubbles: true }));
                }
                return input.value;
            });
        },
        setPKDInput: function (value) {
            var input = document.querySelector('input[name*="pkd" i], input[id*="pkd" i]');
            if (!input) {
                return false;
            }
            setValue(input, value);
            return waitFor(function () {
                return Array.from(document.querySelectorAll('[role="option"], li')).find(function (o) {
                    return text(o).indexOf(value) === 0;
                });
            }).then(function (option) {
                return click(option);
            });
        }
    };

    // resolves with the first truthy answer of check, or with null after 10 s
    function waitFor(check) {
        return new Promise(function (resolve) {
            var started = Date.now();
            (function poll() {
                var found = check();
                if (found || Date.now() - started > 10000) {
                    resolve(found || null);
                } else {
                    setTimeout(poll, 100);
                }
            })();
        });
    }
})();
