/*
 * Reads the tax-office portal's login state from the page's sessionStorage. When the current page
 * is the form URL or the portal's code-redirect address, GetSessionInfoAsync lists the storage
 * keys. If "authorizationState" is among them, it re-reads that item until it holds more than an
 * empty object, then deserializes its text into a SessionModel. Any exception is logged and the
 * default model is returned.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.classes.Models;
using solvetra.classes.Helpers;

namespace solvetra.Managers
{
    internal class ETaxSessionManager : BaseSessionManager<SessionModel>
    {
        public ETaxSessionManager(CoreWebView2 webView, string formUrl) : base(webView, formUrl)
        {

        }

        internal override async Task<SessionModel> GetSessionInfoAsync()
        {
            var session = new SessionModel();
            var authorizationState = string.Empty;

            if (webView.Source.Contains(_baseUrl) || webView.Source.Contains("https://urzadskarbowy.gov.pl/?code"))
            {
                try
                {
                    // ExecuteScriptAsync returns the script result as JSON, so the joined key list
                    // comes back as a quoted string and a null result as the text "null". For
                    // example, keys authorizationState and foo arrive as
                    // "\"authorizationState,foo\"", which the next deserialization turns into
                    // authorizationState,foo before the split.
                    var keys = await webView.ExecuteScriptAsync("Object.keys(sessionStorage).join(',');");
                    if (keys != "null")
                    {
                        var data = JsonConvert.DeserializeObject<string>(keys);
                        var processedKeys = data.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var hasRequiredData = processedKeys.Contains("authorizationState");
                        if (hasRequiredData)
                        {
                            // Reads are repeated back to back while the result is empty or is the
                            // quoted JSON text "{}", that is, while the item still holds an empty
                            // object.
                            do
                            {
                                authorizationState = await webView.ExecuteScriptAsync("sessionStorage.getItem('authorizationState')");
                            } while (string.IsNullOrEmpty(authorizationState) || authorizationState.Equals("\"{}\""));
                        }
                    }
                    // The stored value is encoded twice. The first deserialization unwraps the
                    // script's JSON string, and the second parses that text as the session. If the
                    // key was never found, authorizationState is still empty and deserializes to
                    // null, so the default model is kept.
                    if (authorizationState != "null")
                    {
                        var authInfoRaw = JsonConvert.DeserializeObject<string>(authorizationState);
                        if (!string.IsNullOrEmpty(authInfoRaw))
                        {
                            session = JsonConvert.DeserializeObject<SessionModel>(authInfoRaw);
                        }
                    }

                }
                catch (Exception ex)
                {
                    new LogWriter("eTaxOffice session cannot be read: " + ex.Message);
                }

            }
            return session;
        }
    }
}
