/*
 * Drives pages loaded in a WebView2 by building JavaScript text and running it through
 * ExecuteScriptAsync. Text arguments pass through JsString, so they arrive as JavaScript string
 * literals. Most helpers call functions on the page objects calviTro and calviTroLogin, which must
 * already exist in the page. Results come back as JSON text, which is compared with "true" or
 * decoded with JsonConvert. Many setters repeat every 250 ms until the page echoes the wanted
 * value, with no attempt limit. WaitForElement, WaitForText and WaitForElementBySelector give up
 * after tryLimit tries. ExecuteCalvitroScriptAsync starts a page method under a GUID and polls
 * until it completes.
 */
using solvetra.classes.AppClasses;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace solvetra.classes.WelteTix
{

    public class WebViewTools
    {

        /// <summary>
        /// Target of every script; each constructor sets it.
        /// </summary>
        CoreWebView2 webView;
        /// <summary>
        /// Set only by the two-argument constructor; while it is null, WaitForDynamicDiv skips its
        /// validation-error pause.
        /// </summary>
        WebviewProgressForm _webviewProgressForm;



        public WebViewTools(WebView2 webView)
        {
            // Reads CoreWebView2 once; it is null if the control has not finished initializing.
            this.webView = webView.CoreWebView2;
        }


        public WebViewTools(CoreWebView2 webView2, WebviewProgressForm webviewProgressForm)
        {
            webView = webView2;
            _webviewProgressForm = webviewProgressForm;
        }

        public WebViewTools(CoreWebView2 webView2)
        {
            webView = webView2;

        }


        public  void ClickElementById(string id) {

            // The returned task is not awaited, so this method returns before the click script has
            // run.
            GetElementById(id, ".click()");
        }



        /// <summary>
        /// Focuses and scrolls first, then assigns value directly. RefreshInputs then fires input,
        /// blur and change on all inputs, because a plain value assignment raises no DOM events.
        /// </summary>
        public async Task SetValueElementById(string id, string value)
        {
            await GetElementById(id, ".focus()");
            await GetElementById(id, ".scrollIntoView()");
            await GetElementById(id, ".value = " + JsString(value));
            RefreshInputs();
        }

        /// <summary>
        /// JSON-encodes text into a double-quoted JavaScript literal with quotes and backslashes
        /// escaped; null becomes an empty string.
        /// </summary>
        private static string JsString(string value)
        {
            return JsonConvert.SerializeObject(value ?? string.Empty);
        }
        /// <summary>
        /// attr is appended raw after the element expression, for example ".click()" or ".value".
        /// The result is unescaped, and an exception from the call returns null.
        /// </summary>
        public async Task<string> GetElementById(string id, string attr = "")
        {
            try
            {


                var result = await webView.ExecuteScriptAsync("document.getElementById(" + JsString(id) + ")" + attr);
                return Unescape(result);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public async Task<string> GetElementByClass(string className, int index, string attr = "")
        {
            try
            {                
                // Picks the element at index among those with the class, counting from zero.
                var result = await webView.ExecuteScriptAsync($"document.getElementsByClassName({JsString(className)})[{index}]{attr}");
                return Unescape(result);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Strips surrounding double quotes and resolves escapes. A returned "null" text becomes C#
        /// null, and "\"abc\"" becomes abc.
        /// </summary>
        public string Unescape(string s)
        {
            if (s != null)
            {
                s = Regex.Unescape(s.Trim(new char[] { '"' }));
                if (s == "null") s = null;
            }
            return s;
        }


        // metoda służy korekcie wartości inputów na formularzu Pitów, po ręcznej zmianie jakiegokolwiek elementu na formularzu
        public async void RefreshInputs()
        {
            // Three passes fire input, then blur, then change on each INPUT element. The events
            // are created non-bubbling and cancelable. Being async void, callers cannot await
            // completion.
            await webView.ExecuteScriptAsync(
                @"var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('input', false, true);__inputs[__i].dispatchEvent(event);}"
            );
            await webView.ExecuteScriptAsync(
                @"var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('blur', false, true);__inputs[__i].dispatchEvent(event);}"
            );
            await webView.ExecuteScriptAsync(
                @"var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('change', false, true);__inputs[__i].dispatchEvent(event);}"
            );
        }

        /* dodatkowe funkcje pomocnicze - zawierają wszelkie metody podczas pracy z DOM
            
         */



        public async Task<bool> ElementByIdExist(string elementId)
        {


            // The script yields the JSON text true or false, which bool.TryParse reads; anything
            // else counts as absent.
            var check = await webView.ExecuteScriptAsync("document.getElementById(" + JsString(elementId) + ") !== null");
            if (bool.TryParse(check, out bool result))
                return result;
            else
                return false;

        }

        public async Task<bool> ElementExist(string querySelector)
        {


            var check = await webView.ExecuteScriptAsync("document.querySelector(" + JsString(querySelector) + ") !== null");
            if (bool.TryParse(check, out bool result))
                return result;
            else
                return false;

        }


        /// <summary>
        /// Returns as soon as querySelector finds a match. With the defaults it makes 15 checks
        /// with 500 ms after each miss, about 7.5 s, before returning false.
        /// </summary>
        public async Task<bool> WaitForElement(string querySelector, int delay = 500, int tryLimit = 15)
        {
            var tryCount = 0;
            bool success = false;
            do
            {
                tryCount++;
                var result = await webView.ExecuteScriptAsync("document.querySelector(" + JsString(querySelector) + ");");
                // A missing element serializes as the text null, so any other result means it was
                // found.
                if (result != null && result != "null")
                {
                    success = true;
                }
                else
                {
                    await Task.Delay(delay);
                }
            }
            while (!(success == true || tryCount >= tryLimit));
            return success;
        }


        public async Task<bool> clickByText(string text)
        {
            // Waits 100 ms after the click, then reports whether the page helper returned true.
            var ret = await webView.ExecuteScriptAsync("calviTro.clickByText(" + JsString(text) + ");");
            await Task.Delay(100);
            return ret == "true";
        }

        /// <summary>
        ///Waits for element with specified querySelector using javascript calviTro.checkElementExistBySelector()
        /// </summary>
        /// <param name="querySelector"></param>
        /// <param name="delay"></param>
        /// <param name="tryLimit"></param>
        /// <returns></returns>
        public async Task<bool> WaitForElementBySelector(string querySelector, int delay = 500, int tryLimit = 15)
        {
            var tryCount = 0;
            bool success = false;
            do
            {
                tryCount++;
                // Returns true on the first check where the page helper answers true; otherwise it
                // waits delay ms, up to tryLimit checks.
                var result = await webView.ExecuteScriptAsync("calviTro.checkElementExistBySelector(" + JsString(querySelector) + ");");
                if (result != null && result == "true")
                {
                    success = true;
                    return success;
                }
                else
                {
                    await Task.Delay(delay);
                }
            }
            while (!(success == true || tryCount >= tryLimit));
            return success;
        }

        /// <summary>
        /// Waits before every check, including the first, so even text already present costs one
        /// delay. With the defaults that is at most 20 checks over about 10 s.
        /// </summary>
        public async Task<bool> WaitForText(string text, int delay = 500, int tryLimit = 20)
        {
            var tryCount = 0;
            bool success = false;
            do
            {
                tryCount++;
                await Task.Delay(delay);
                var check = "document.querySelector('body').innerText.indexOf(" + JsString(text) + ") > -1";
                var result = await webView.ExecuteScriptAsync(check);
                if (bool.TryParse(result, out bool r))
                    success = r;
            } while (!(success == true || tryCount >= tryLimit));

            return success;
        }



        /// <summary>
        /// Repeats every 250 ms until the page helper echoes exactly value, so it only returns once
        /// they match and its result is always true.
        /// </summary>
        public async Task<bool> SetValueInDynamicInput(String divId, string value)
        {

            // One backslash is put before each slash before JSON-encoding, so a/b reaches the page
            // as a\/b.
            divId = divId.Replace("/", "\\/");
            value = value ?? string.Empty;

            var valueJS = "-1";
            do
            {
                await Task.Delay(250);
                valueJS = await webView.ExecuteScriptAsync(@"calviTro.setValueInDynamicInput(" + JsString(divId) + ", " + JsString(value) + ");");
                // A JSON null decodes to null, which never equals the non-null value, so the loop
                // continues.
                valueJS = JsonConvert.DeserializeObject<string>(valueJS);
            } while (valueJS != value);

            return valueJS == value;

        }

        /// <summary>
        /// Same retry rule as SetValueInDynamicInput, but through the e-form helper.
        /// </summary>
        public async Task<bool> SetValueInDynamicInputEForm(String divId, string value)
        {

            divId = divId.Replace("/", "\\/");
            value = value ?? string.Empty;

            var valueJS = "-1";
            do
            {
                await Task.Delay(250);
                valueJS = await webView.ExecuteScriptAsync(@"calviTro.setValueInDynamicInputEForm(" + JsString(divId) + "," + JsString(value) + ");");
                valueJS = JsonConvert.DeserializeObject<string>(valueJS);
            } while (valueJS != value);

            return valueJS == value;

        }
        /// <summary>
        /// Sets the radio, then reads it back through getValueFromRadioEForm, a global page
        /// function rather than a calviTro member. It repeats until that answers true.
        /// </summary>
        public async Task<bool> ClickOnRadioButtonEForm(string selector, string selectorId)
        {
            var valueJS = "";

            do
            {
                await Task.Delay(250);
                await webView.ExecuteScriptAsync(@"calviTro.setValueInRadioEForm(" + JsString(selector) + ", " + JsString(selectorId) + ");");
                valueJS = await webView.ExecuteScriptAsync(@"getValueFromRadioEForm(" + JsString(selector) + "," + JsString(selectorId) + ");");
            } while (valueJS != "true");
            return valueJS == "true";

        }
        /// <summary>
        /// Builds input[...] from the attribute name and clicks the first input whose attribute
        /// contains selectorId. It retries until any input in that group is checked, then pauses
        /// 500 ms before returning.
        /// </summary>
        public async Task<bool> ClickOnRadioButton(string selector, string selectorId)
        {
            var jsClick = "Array.from(document.querySelectorAll('input[' + " +
                JsString(selector) + " + ']')).find(el => el.getAttribute(" + JsString(selector) + ").includes(" + JsString(selectorId) + ")).click();";

            var jsCheckGroup = "Array.from(document.querySelectorAll('input[' + " + JsString(selector) + " + ']')).some(el => el.checked);";

            var valueJS = "";
            do
            {
                await Task.Delay(250);
                await webView.ExecuteScriptAsync(jsClick);
                valueJS = await webView.ExecuteScriptAsync(jsCheckGroup);
            } while (valueJS != "true");
            await Task.Delay(500);
            return valueJS == "true";

        }


        /// <summary>
        /// The value is normalized before sending: " - " becomes "-", double spaces become single,
        /// then uppercase, so "ab - cd" becomes "AB-CD". The page's echo must match this normalized
        /// form.
        /// </summary>
        public async Task<bool> SetValueInDynamicInputListBox(String divId, string value)
        {
            // mapowanie żeby uniknać ewentualnych błędów
            value = value.Replace(" - ", "-").Replace("  ", " ").ToUpper();

            var valueJS = "-1";
            do
            {
                await Task.Delay(250);
                valueJS = await webView.ExecuteScriptAsync(@"calviTro.setValueInDynamicInputListBox(" + JsString(divId) + ", " + JsString(value) + ");");
                valueJS = JsonConvert.DeserializeObject<string>(valueJS);
            } while (valueJS != value);
            return valueJS == value;

        }
        public async Task<bool> SetValueInDynamicInputListBoxEForm(String divId, string value)
        {
            // The page must echo the uppercase text for the loop to end.
            value = value.ToUpper();

            var valueJS = "-1";
            do
            {
                await Task.Delay(250);
                valueJS = await webView.ExecuteScriptAsync(@"calviTro.setValueInDynamicInput3EForm(" + JsString(divId) + "," + JsString(value) + ");");
                valueJS = JsonConvert.DeserializeObject<string>(valueJS);
            } while (valueJS != value);

            return valueJS == value;
        }
        public async Task<bool> ClickOnElement(string selector, string value)
        {
            // Returns true regardless of what the page helper did.
            await webView.ExecuteScriptAsync("calviTro.clickOnElement(" + JsString(selector) + "," + JsString(value) + ");");
            return true;
        }
        public async Task<bool> clickElementBySelector(string selector)
        {
            // Calls .click() on whatever calviTro.clickElementBySelector returns; the result is
            // always true.
            String jsScript = "calviTro.clickElementBySelector(" + JsString(selector) + ").click();";
            await webView.ExecuteScriptAsync(jsScript);

            return true;
        }

        public async Task<bool> clickElementByRawSelector(string selector)
        {
            // Optional chaining makes a missing element a no-op instead of a script error.
            String jsScript = "document.querySelector(" + JsString(selector) + ")?.click();";
            await webView.ExecuteScriptAsync(jsScript);

            return true;
        }

        public async Task<bool> Pit11EDeclarationYearButton(string value)
        {
            // The id selector is built in the page by concatenating the prefix with the encoded
            // value.
            String jsScript = $"document.querySelector('#edeclarations-year-' + {JsString(value)}).click();";
            await webView.ExecuteScriptAsync(jsScript);

            return true;
        }
        /* Funkcja dedykowana na Eformularze, do kliknięcia odpowiedniego elementu (wymaga by podać selector i ID tego dynamicznego elementu) */
        public async Task<bool> ClickDynamicButtonEForm(string divId, string attribute = "data-testid")
        {
            // True only when the page helper returns the JSON text true.
            var valueJS = await webView.ExecuteScriptAsync(@"calviTro.clickButtonEForm(" + JsString(attribute) + ", " + JsString(divId) + ");");
            return valueJS == "true";
        }

        /* Funkcja dedykowana na każdy e-Formularz, do kliknięcia odpowiedniego elementu (wymaga by podać selector i ID tego dynamicznego elementu) */
        public async Task<bool> ClickDynamicButton(string divId, string attribute = "data-testid")
        {
            var valueJS = await webView.ExecuteScriptAsync(@"calviTro.clickButton(" + JsString(attribute) + ", " + JsString(divId) + ");");
            return valueJS == "true";
        }
        /* Funkcja dedykowana na każdy e-Formularz, do kliknięcia odpowiedniego elementu jeżeli znamy klasę a nie ID (wymaga by podać nazwę atrybutu i jego wartość) */
        public async Task<bool> ClickDirectlyButton(string attribute, string attributeValue)
        {
            var valueJS = await webView.ExecuteScriptAsync(@"calviTro.clickButtonDirectly(" + JsString(attribute) + ", " + JsString(attributeValue) + ");");
            return valueJS == "true";
        }

        public async Task AddClickListener(string elementId, string attribute, string message)
        {
            // Arguments reach the page helper as attribute, elementId, message, which differs from
            // this method's parameter order.
            await webView.ExecuteScriptAsync($"calviTro.addClickListener({JsString(attribute)}, {JsString(elementId)}, {JsString(message)});");
        }

        /* Funkcja dedykowana na każdy e-Formularz, do zmiany wartości odpowiednio dynamicznych pól Date (wymaga by wpisać/wyczyścić element 
         * oraz zmusić atrybut inputa by go zmienił bezpośrednio na wartość OUTPUT}*/
        public async Task<bool> SetDateValue(string divId, string dateValue, string attribute)
        {
            // Waits 250 ms before a single attempt; unlike the text setters it does not retry.
            await Task.Delay(250);
            var result = await webView.ExecuteScriptAsync(@"calviTro.setDateInInput(" + JsString(divId) + ", " + JsString(dateValue) + ", " + JsString(attribute) + ");");
            return result == "true";
        }
        /* Funkcja dedykowana na eformularze, do zmiany wartości odpowiednio dynamicznych pól Date (wymaga by wpisać/wyczyścić element 
         * oraz zmusić atrybut inputa by go zmienił bezpośrednio na wartość OUTPUT}*/
        public async Task<bool> SetDateValueEForm(string divId, string dateValue, string attribute)
        {
            // Single attempt with no delay and no retry.
            var valueJs = await webView.ExecuteScriptAsync(@"calviTro.setDateInInputEForm(" + JsString(divId) + "," + JsString(dateValue) + ", " + JsString(attribute) + ");");
            return valueJs == "true";
        }


        /* Funkcja dedykowana na każdy e-Formularz, do kliknięcia odpowiedniego diva/labelki (wymaga by podać selector i ID tego dynamicznego elementu) */
        public async Task<bool> ClickDynamicDiv(string divId, string attribute = "data-testid")
        {
            var valueJS = await webView.ExecuteScriptAsync(@"calviTro.clickOnDiv(" + JsString(attribute) + ", " + JsString(divId) + ");");
            return valueJS == "true";
        }

        /*
        Funkcja służy do sprawdzenia czy dynamiczny content o określonym selectorze został załadowany - metoda dedykowana na e-urząd
         */

        public async Task<bool> WaitForDynamicElement(string selector, int insertAttempts = 0)
        {
            // An insertAttempts of 0 means no limit, so it polls every 250 ms until the content
            // appears. A positive value stops after that many checks; for example, 4 checks take
            // about one second.
            var isCorrectlyInserted = false;
            int attempts = 0;
            do
            {
                await Task.Delay(250);
                isCorrectlyInserted = await webView.ExecuteScriptAsync(@"calviTro.checkDynamicContentBySelector(" + JsString(selector) + ");") == "true";
                attempts += 1;
            } while (!(isCorrectlyInserted == true || (insertAttempts != 0 && attempts >= insertAttempts)));

            return isCorrectlyInserted;


        }



        /*
        Funkcja służy do sprawdzenia czy dynamiczny content o określonym selectorze i ID tego diva został załadowany - metoda dedykowana na e-urząd
        */


        public async Task<bool> WaitForDynamicDiv(string selector, string selectorId, int insertAttempts = 0)
        {
            var isCorrectlyInserted = false;
            int attempts = 0;
            do
            {
                await Task.Delay(250);
                // An empty or null selector switches to the one-argument check, with selectorId
                // used as the selector.
                if (string.IsNullOrEmpty(selector))
                {
                    isCorrectlyInserted = await webView.ExecuteScriptAsync(@"calviTro.checkDynamicContentBySelector(" + JsString(selectorId) + ");") == "true";
                }
                else
                {
                    isCorrectlyInserted = await webView.ExecuteScriptAsync(@"calviTro.checkDynamicContent(" + JsString(selector) + "," + JsString(selectorId) + ");") == "true";
                }
                attempts += 1;

                if (!isCorrectlyInserted)
                {
                    // Runs only when a progress form is attached. On validation errors it shows a
                    // message, reveals the browser and rechecks each second until the errors
                    // clear, then hides the browser and the message.
                    if (_webviewProgressForm != null)
                    {
                        var hasErrors = await CheckForErrors();
                        if (await CheckForErrors())
                        {
                            await AddErrorMessage("Wystąpił błąd walidacji danych na formularzu. Proszę poprawić dane ręcznie. " +
                                "Po wprowadzeniu poprawnych danych program samodzielnie wznowi swoje działanie. " +
                                "Proszę nie klikać przycisku \"Następny krok\".");
                            _webviewProgressForm.ShowBrowser();
                            // No time limit applies here; ShowBrowser has stopped the form's abort
                            // timer meanwhile.
                            while (hasErrors)
                            {
                                hasErrors = await CheckForErrors();
                                await Task.Delay(1000);
                            }
                            // HideBrowser restarts the abort timer, so the timeout applies again
                            // once automation resumes.
                            _webviewProgressForm.HideBrowser();
                            await HideTopMessage();
                        }
                    }
                }
            } while (!(isCorrectlyInserted == true || (insertAttempts != 0 && attempts >= insertAttempts)));
            return isCorrectlyInserted;
        }

        private async Task<bool> CheckECorrespondence()
        {
            // Detects the consent modal by its data-testid; when present, it navigates the view to
            // a fixed settings page and returns true.
            string script = @"
                (function() {
                    const element = document.querySelector('div[data-testid=""e-deliveries-no-consent-modal""]');
                    return element !== null;
                })();
            ";
            var checkECorrespondence = await webView.ExecuteScriptAsync(script)=="true";
            if (checkECorrespondence)
            {
                webView.Navigate("https://urzadskarbowy.gov.pl/settings/notifications/agreement");
            }
            return checkECorrespondence;
        }

        /*
        Funkcja służy do sprawdzenia czy formularz został załadowany - metoda dedykowana na e-urząd
         */

        public async Task<bool> WaitForEForm(){

            // Polls every 250 ms with no limit until the page reports the e-form ready. It stops
            // with false as soon as the consent modal is found and navigation has begun.
            var isCorrectlyInserted = false;
            do
            {
                await Task.Delay(250);
                isCorrectlyInserted = await webView.ExecuteScriptAsync(@"calviTro.waitForEForm();") == "true";
                if (await CheckECorrespondence())
                {
                    isCorrectlyInserted = false;
                    break;
                }
            } while (!isCorrectlyInserted);

            return isCorrectlyInserted;
        }

        /*
        Funkcja służy do sprawdzenia czy dynamiczny content w formularzach został załadowany - metoda dedykowana na e-urząd z eFormularzami
         */

        public async Task<bool> WaitForDynamicDivEForm(string selector, string selectorId)
        {
            // If WaitForEForm ends false because of the consent modal, this returns false without
            // checking the div. Otherwise it polls with no limit until the div is present.
            var isCorrectlyInserted = false;

            if (await WaitForEForm())
            {
                do
                {
                    await Task.Delay(250);
                    isCorrectlyInserted = await webView.ExecuteScriptAsync(@"calviTro.checkDynamicContentEForm(" + JsString(selector) + "," + JsString(selectorId) + ");") == "true";

                } while (!isCorrectlyInserted);
            }

            return isCorrectlyInserted;
        }




        public async Task<bool> ClickOnUlElement(string nip)
        {

            await webView.ExecuteScriptAsync($"calviTro.changeContextByNip({JsString(nip)});");
            return true;
        }

        /// <summary>
        /// Uppercases by default and repeats until the helper returns any non-empty text other than
        /// null. It then compares that text with the value, so unlike the input setters it can
        /// return false.
        /// </summary>
        internal async Task<bool> SetValueInTextarea(string fieldName, string value, string attribute, bool isEform = false, bool upperCase = true)
        {
            if (upperCase)
                value = value.ToUpper();
            var jsFunction = isEform ? "calviTro.insertTextIntoTextareaEForm" : "calviTro.insertTextIntoTextarea";
            var result = "-1";
            var newValue = "";
            do
            {
                await Task.Delay(250);
                newValue = JsString(value);
                result = await webView.ExecuteScriptAsync(jsFunction + $"({JsString(attribute)},{JsString(fieldName)}, {newValue});");
                result = JsonConvert.DeserializeObject<string>(result);
            } while (string.IsNullOrEmpty(result) || result == "null");
            return result == value;
        }

        internal async Task<bool> SetValueInFieldsetCheckboxByLabels(string fieldset, string attribute, System.Collections.Generic.List<string> fieldsetCheckBoxes, bool isEform = false)
        {
            var success = false;
            var labelArray = fieldsetCheckBoxes.ToArray();
            while (!success)
            {
                // Labels are sent as a JSON array with nulls replaced by empty strings; the call
                // retries every 250 ms until the helper returns true.
                success = await webView.ExecuteScriptAsync($"calviTro.checkCheckboxesByLabel({JsString(attribute)},{JsString(fieldset)},{JsonConvert.SerializeObject(labelArray.Select(l => l ?? string.Empty).ToArray())});") == "true";
                if (!success)
                    await Task.Delay(250);
            };
            return success;


        }

        internal async Task<bool> CheckButtonExistsByText(string text)
        {
            // True only if the page helper returns true; there is no waiting or retry.
            var result = await webView.ExecuteScriptAsync($"calviTro.checkButtonExistsByText({JsString(text)});");
            return result == "true";
        }

        internal async Task<bool> CheckDivHeaderExistsByText(string text)
        {
            var result = await webView.ExecuteScriptAsync($"calviTro.checkHeaderExistsByTextInDiv({JsString(text)});");
            return result == "true";
        }

        internal async Task ShowLoadingMessage(string message)
        {
            await webView.ExecuteScriptAsync($"calviTro.showLoadingMessage({JsString(message)});");
        }

        internal async Task AddTopMessageOnPage(string message)
        {
            // Newlines become <br> and carriage returns are removed, so each CRLF turns into one
            // break.
            var newMessage = message.Replace("\n", "<br>").Replace("\r", "");
            await webView.ExecuteScriptAsync($"calviTro.showTopMessage({JsString(newMessage)});");
        }
        internal async Task AddErrorMessage(string message)
        {
            // Same conversion as AddTopMessageOnPage, with a second argument of true passed to the
            // page helper.
            var newMessage = message.Replace("\n", "<br>").Replace("\r", "");
            await webView.ExecuteScriptAsync($"calviTro.showTopMessage({JsString(newMessage)}, true);");
        }
        internal async Task HideTopMessage()
        {
            await webView.ExecuteScriptAsync("calviTro.hideTopMessage();");
        }

        internal async Task AddTooltipToField(string message, string identifier, string attribute)
        {
            await webView.ExecuteScriptAsync($"calviTro.showTooltip({JsString(message)}, {JsString(identifier)}, {JsString(attribute)});");
        }


        internal async Task<bool> CheckForErrors()
        {
            // The page collects alert span texts and the error-container flag and returns them
            // through JSON.stringify.
            string script = @"
                (function() {
                    function checkForErrorElements() {
                        var errorAlertContainer = document.querySelector('div[data-testid=""form_error_alert_container""]');
                        var alertSpans = document.querySelectorAll('span[role=""alert""]');
                        var alertMessages = Array.from(alertSpans).map(function(span) {
                            return span.textContent;
                        });
                        return {
                            isErrorAlertContainerPresent: !!errorAlertContainer,
                            alertMessages: alertMessages
                        };
                    }
                    var result = checkForErrorElements();
                    return JSON.stringify(result);
                })();
            ";
            var errorCheckJson = await webView.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the stringified JSON as a JSON string, so it is decoded
            // once to get the inner JSON text.
            errorCheckJson = JsonConvert.DeserializeObject<string>(errorCheckJson);
            var errorCheckResult = JsonConvert.DeserializeObject<projects.eTaxOffice.ErrorCheckResult>(errorCheckJson);
            var clientSideError = await webView.ExecuteScriptAsync("calviTro.hasErrors()");
            // Any alert span counts, even one with empty text, as does a true answer from
            // calviTro.hasErrors().
            return errorCheckResult.AlertMessages.Any() || clientSideError=="true";
        }

        internal async Task<bool> HideBackButton()
        {
            // These login helpers call calviTroLogin, a separate page object from calviTro.
            var check = await webView.ExecuteScriptAsync("calviTroLogin.hideBackButton();");
            return check == "true";
        }

        internal async Task<bool> CreateBackButton()
        {
            var check = await webView.ExecuteScriptAsync("calviTroLogin.createBackButton();");
            return check == "true";
        }

        internal async Task<bool> SetSelectOption(string attribute, string value)
        {
            var check = await webView.ExecuteScriptAsync($"calviTroLogin.setSelectOption({JsString(attribute)},{JsString(value)});");
            return check == "true";
        }

        internal async Task<bool> SetPkdInput(string value)
        {
            // Goes through ExecuteCalvitroScriptAsync with no timeout, so it waits until the page
            // task completes.
            var check = await ExecuteCalvitroScriptAsync("setPKDInput", new[] { value });
            return check == "true";
        }

        internal async Task<bool> ClickOnDivLogin(string attribute, string value)
        {
            var check = await webView.ExecuteScriptAsync($"calviTroLogin.ClickOnLinkInDiv({JsString(attribute)},{JsString(value)});");
            return check == "true";
        }

        /// <summary>
        /// Chooses the e-form or plain helper once, then reruns that script every 250 ms until the
        /// decoded echo equals the value. Slashes in fieldName get the same one-backslash escape as
        /// SetValueInDynamicInput.
        /// </summary>
        internal async Task<bool> SetValueInInput(string fieldName, string attribute, string value, bool isEform)
        {
            value = value ?? string.Empty;
            fieldName = fieldName.Replace("/", "\\/");
            var script = string.Empty;
            if (isEform)
                script = $"calviTro.setValueInInputEform({JsString(fieldName)}, {JsString(attribute)}, {JsString(value)});";
            else
                script = $"calviTro.setValueInInput({JsString(fieldName)}, {JsString(attribute)}, {JsString(value)});";
            var valueJS = "-1";
            do
            {
                await Task.Delay(250);
                valueJS = await webView.ExecuteScriptAsync(script);
                valueJS = JsonConvert.DeserializeObject<string>(valueJS);
            } while (valueJS != value);
            return valueJS == value;
        }

        internal async Task<bool> SetInputBySelector(string selector, string value, string waitForSelectorReload = "", bool pressEnter = false, string triggerEvent="")
        {
            // escapedSelector puts one backslash before each slash, so a/b becomes a\/b for the
            // existence check; selector gets two, a\\/b, for the page helper.
            var escapedSelector = selector.Replace("/", "\\/");
            selector = selector.Replace("/", "\\\\/");
            // Waits up to 100 checks of 500 ms, about 50 s, and returns false if the selector
            // never appears.
            if (!await WaitForElementBySelector(escapedSelector, tryLimit: 100))
                return false;
                 
            var result = await ExecuteCalvitroScriptAsync("setValueInInputBySelector", new object[]{selector,value,waitForSelectorReload,pressEnter,triggerEvent});
            return result == value;
        }

        /// <summary>
        /// Starts the page method under a new GUID, with the parameters spread from a JSON array.
        /// It then polls isCompleted every 500 ms and returns getResult's text once the task is
        /// done. A timeoutMs of 0 waits indefinitely; otherwise an empty string is returned once
        /// that time has passed.
        /// </summary>
        internal async Task<string> ExecuteCalvitroScriptAsync(string methodName, object[] parameters = null,int timeoutMs = 0)
        {
            var paramsJson = parameters != null ? JsonConvert.SerializeObject(parameters) : "[]";
            var uidTask = Guid.NewGuid().ToString();
            await webView.ExecuteScriptAsync($"calviTro.executeMethod({JsString(methodName)}, '{uidTask}', ...{paramsJson});");
            var startTime = DateTime.Now;
            while (true)
            {
                var isCompleted = await webView.ExecuteScriptAsync($"calviTro.isCompleted('{uidTask}');");
                if (isCompleted == "true")
                {
                    var resultDesc = await webView.ExecuteScriptAsync($"calviTro.getResult('{uidTask}');");
                    // Only surrounding quotes are trimmed; unlike Unescape, escape sequences
                    // inside are left as received.
                    return resultDesc.Trim('"');
                }
                if (timeoutMs > 0)
                {
                    // Checked only after a failed completion check; with 3000, the first check
                    // past 3 s returns an empty string.
                    if ((DateTime.Now - startTime).TotalMilliseconds > timeoutMs)
                    {
                        return "";
                    }
                }

                await Task.Delay(500);
            }
        }
    }
}
