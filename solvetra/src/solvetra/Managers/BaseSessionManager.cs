/*
 * Gives each portal session reader a shared WebView2 handle, a WebViewTools helper built on that
 * handle, and the form URL that subclasses compare against the current page source. Subclasses
 * implement GetSessionInfoAsync to turn page state into a T, and ChangeContext is a shared account
 * switch driven through the portal's user menu.
 */
using solvetra.classes.WelteTix;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace solvetra.Managers
{
    internal abstract class BaseSessionManager<T> where T : class
    {
        protected readonly CoreWebView2 webView;
        protected readonly WebViewTools _webViewTools;
        protected readonly string _baseUrl;

        internal BaseSessionManager(CoreWebView2 webView, string formUrl)
        {
            this.webView = webView;
            this._webViewTools = new WebViewTools(webView);
            this._baseUrl = formUrl;
        }

        /// <summary>
        /// Each wait comes before its click because the menu entries appear only after the previous
        /// click. The result is whatever ClickOnUlElement reports for the list entry that matches
        /// nip.
        /// </summary>
        internal virtual async Task<bool> ChangeContext(string nip)
        {
            if (_webViewTools != null)
            {
                await _webViewTools.WaitForDynamicDiv("data-testid", "user-dropdown-desktop-bar");
                await _webViewTools.ClickDynamicButton("user-dropdown-desktop-bar", "data-testid");
                await _webViewTools.WaitForDynamicDiv("data-testid", "desktop-header-user-dropdown");
                await _webViewTools.WaitForDynamicDiv("data-testid", "user-dropdown-change-account");
                await _webViewTools.ClickOnElement("data-testid", "user-dropdown-change-account");
                return await _webViewTools.ClickOnUlElement(nip);
            }

            return false;
        }

        // Abstract method, który będzie implementowany przez klasy dziedziczące
        internal abstract Task<T> GetSessionInfoAsync();

    }
}
