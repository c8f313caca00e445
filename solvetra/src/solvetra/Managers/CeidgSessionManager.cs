/*
 * Decides whether the user is logged in to the business portal by looking at cookies rather than
 * reading a token. GetSessionInfoAsync acts only when the current page contains the form URL or
 * the portal origin. It reads that origin's cookies and marks the session as logged in, with no
 * access token, if a cookie whose name contains "hjSession" has a non-empty value. In every other
 * case, and when reading fails, the default SessionModel is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.classes.Helpers;
using solvetra.classes.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace solvetra.Managers
{
    internal class CeidgSessionManager : BaseSessionManager<SessionModel>
    {
        public CeidgSessionManager(CoreWebView2 webView, string formUrl) : base(webView, formUrl)
        {

        }

        internal override async Task<SessionModel> GetSessionInfoAsync()
        {
            var session = new SessionModel();
            if (webView.Source.Contains(_baseUrl) || webView.Source.Contains("https://www.biznes.gov.pl"))
            {
                try
                {
                    // Cookies are always fetched for the fixed portal origin, not for _baseUrl. A
                    // form URL on another host therefore still checks the portal's cookies.
                    var cookies = await webView.CookieManager.GetCookiesAsync("https://www.biznes.gov.pl");
                    var hasHjSession = false;
                    foreach (var cookie in cookies)
                    {
                        if (cookie.Name.Contains("hjSession") && cookie.Value.Length > 0)
                        {
                            hasHjSession = true;
                        }
                    }
                    if (hasHjSession == true)
                    {
                        session = new SessionModel()
                        {
                            AccessToken = null,
                            IsLogged = true
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and the caller gets the default model created at
                    // the top of the method.
                    new LogWriter("ceidg session cannot be read: " + ex.Message);
                }
            }
            return session;
        }

        /// <summary>
        /// Splits the input on ';' and then on '='. Only pieces with exactly one '=' are kept, with
        /// both sides trimmed, and a later name overwrites an earlier one. Example: "a=1; b=2=3;
        /// a=4" gives {a: "4"}, because "b=2=3" splits into three parts and is dropped.
        /// </summary>
        private Dictionary<string, string> ParseCookies(string input)
        {
            var cookies = new Dictionary<string, string>();
            var items = input.Split(';');

            foreach (var item in items)
            {
                var parts = item.Split('=');
                if (parts.Length == 2)
                {
                    string name = parts[0].Trim();
                    string value = parts[1].Trim();
                    cookies[name] = value;
                }
            }

            return cookies;
        }
    }

}
