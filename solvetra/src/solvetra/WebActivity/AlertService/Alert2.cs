/*
 * Injects a banner into the page shown by a WebView2 control. Alert2.Show creates a TextAlert2,
 * which builds one JavaScript string and runs it in the page. That script creates a close button,
 * a logo image and a full-width div with id AlertInfoMessage that holds the message. The close
 * button's click handler reuses the removal script, so it removes only the element with that id.
 */
using System;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace solvetra.WebActivity.AlertService
{
    public static class Alert2
    {
        public static bool Show(WebView2 webView2, string message, string messageType = "text")
        {
            var alert = new TextAlert2();
            return alert.Alert(webView2, message);
        }
    }

    public class TextAlert2
    {
        /// <summary>
        /// Removes the banner by its id. The guard makes it do nothing when no banner is present.
        /// </summary>
        private string AlertDeleteScript = "if (document.getElementById('AlertInfoMessage')) { document.getElementById('AlertInfoMessage').remove(); }";

        public bool Alert(WebView2 webView2, string message)
        {
            try
            {
                string closeStyleClass = "float: right;padding-right: 10px;position: relative;top: -20px;cursor: pointer;";
                string closeAlertButtonHtml = "var closeButton = document.createElement('div'); closeButton.style.cssText = '" + closeStyleClass + "'; closeButton.innerHTML = 'x'; closeButton.onclick=function() { " + AlertDeleteScript + " };";

                string logoStyleClass = "width: 120px; margin-right: 20px; vertical-align: text-top;";
                string logoHtml = "var logoHtml = document.createElement('img');  logoHtml.style.cssText = '" + logoStyleClass + "'; logoHtml.src = 'https://www.vendor.example/cms/img/logo.png';";

                string mainStyleClass = "position: absolute; top: 0; left: 0; width: 100%; padding: 20px 0; background-color: #8EBB13; z-index: 9999; color: #fff; font-weight: bold; text-align: center; font-size: 24px;";
                // JSON-serializing the message yields a quoted, escaped JavaScript string literal,
                // so quotes or newlines in the text cannot break the script. A null message
                // becomes an empty string.
                string messageLiteral = JsonConvert.SerializeObject(message ?? "");
                string alertJsCode = closeAlertButtonHtml + logoHtml + "var elem = document.createElement('div'); elem.id='AlertInfoMessage'; elem.style.cssText = '" + mainStyleClass + "'; elem.textContent = " + messageLiteral + "; elem.prepend(logoHtml); elem.appendChild(closeButton); document.body.appendChild(elem);";
                
                // The returned task is not awaited, so true means only that the script was handed
                // to WebView2. An exception thrown while building or starting the script yields
                // false.
                webView2.ExecuteScriptAsync(alertJsCode);
            }
            catch (Exception ex)
            {
                new LogWriter(ex + "{0} Exception caught.", false);
                return false;
            }

            return true;
        }
    }
}
