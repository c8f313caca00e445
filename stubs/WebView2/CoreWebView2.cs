// Stand-in for the Microsoft.Web.WebView2.Core types of the Microsoft.Web.WebView2 package, for builds
// where the browser engine cannot run (see WebView2.cs). It behaves as a browser with no network:
// Navigate, Reload and WebView2.Source set Source and report the navigation as failed (IsSuccess false,
// HttpStatusCode 0) on the UI thread; scripts return "null"; there are no cookies; the other events are
// never raised. It imitates no portal. Only the members that the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Navigate raises NavigationCompleted through the caller's SynchronizationContext or, when
    /// there is none, a default one, which posts to the thread pool; Reload only navigates again to
    /// the current Source.
    /// </summary>
    public class CoreWebView2
    {
        private readonly Control _owner;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public string Source { get; private set; } = "about:blank";
        /// <summary>
        /// Always empty, unlike the real DocumentTitle, which gives the loaded page's title.
        /// </summary>
        public string DocumentTitle => string.Empty;
        public bool CanGoBack => false;
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void Navigate(string uri)
        {
            Source = uri;
            _owner.Invalidate();
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(
                _ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
        }

        public void Reload()
        {
            Navigate(Source);
        }

        /// <summary>
        /// Does nothing, unlike the real GoBack, which returns to the previous page; CanGoBack is
        /// fixed false.
        /// </summary>
        public void GoBack()
        {
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        /// <summary>
        /// Ignores its arguments; the real filter makes WebResourceRequested fire for matching
        /// requests.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
        }
    }

    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = string.Empty;
    }

    public class CoreWebView2CookieManager
    {
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(new List<CoreWebView2Cookie>());
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => false;
        public int HttpStatusCode => 0;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string TryGetWebMessageAsString()
        {
            return null;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Method { get; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        public Task<Stream> GetContentAsync()
        {
            return Task.FromResult<Stream>(null);
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
    }

    public class CoreWebView2DownloadOperation
    {
        public event EventHandler<object> StateChanged;
        public CoreWebView2DownloadState State { get; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; }
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed
    }

    public enum CoreWebView2DownloadInterruptReason
    {
        None
    }

    public enum CoreWebView2WebResourceContext
    {
        All
    }
}
