// Stand-in for the WebView2 WinForms control of the Microsoft.Web.WebView2 package.
// The real control needs the native WebView2Loader.dll and the Edge runtime, which only Windows has,
// so builds elsewhere (WebView2StandIn) compile this instead: a plain control that paints the address
// it was last sent to. Only the members that the program calls, with the package's names and signatures.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
            set => CoreWebView2.Navigate(value.AbsoluteUri);
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The real control always completes later, through the UI thread's message loop.
            await Task.Yield();
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(CoreWebView2?.Source ?? string.Empty, Font, Brushes.Black, 10, 10);
        }
    }
}
