/*
 * Builds a WebView2 control that fills its parent and navigates it to the given URL once its core
 * is ready.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace solvetra.classes.AppClasses
{
    public class WebViewComponent
    {
        private readonly string _sourceUrl;

        public WebViewComponent(string sourceUrl)
        {
            _sourceUrl = sourceUrl;
        }

        public async Task<WebView2> getWebView2()
        {
            var webView2 = new WebView2()
            {
                Dock = DockStyle.Fill
            };
            // CoreWebView2 is null until this completes, so Navigate must come after it.
            await webView2.EnsureCoreWebView2Async();
            webView2.CoreWebView2.Navigate(_sourceUrl);
            return webView2;
        }
    }
}
