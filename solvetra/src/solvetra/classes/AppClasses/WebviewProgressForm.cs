/*
 * A progress window that hosts a WebView2 browser and ends the application if a timeout timer
 * fires. InitializeComponent starts the timer and places the small window. initWebview must then
 * run before getBaseUrl or any use of webView, webView2 or webViewTools. ShowBrowser stops the
 * timer and restores the saved larger layout. HideBrowser shrinks the window back and restarts the
 * timer, and WaitingForUserAction pauses or resumes it. Window position, size, screen and
 * maximized state are written to application settings when the form closes.
 */
using telviRio;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.WelteTix;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace solvetra.classes.AppClasses
{
    public class WebviewProgressForm : ProgressForm
    {
        public LogWriter logWriter;

        public Timer timerTimeout;
        public String userAgent;

        public GeneralFunctions2 generalFunctions2;
        public WebView2 webView2;
        /// <summary>
        /// Shortcut to webView2.CoreWebView2, filled in by initWebview.
        /// </summary>
        public CoreWebView2 webView;
        public WebViewTools webViewTools;
        /// <summary>
        /// Timeout in milliseconds; the default 80000 gives 80 seconds before the form aborts.
        /// </summary>
        private int _progressTimeOut;
        /// <summary>
        /// Size of the compact progress window, used both to place it and to clamp a saved
        /// position.
        /// </summary>
        private const int _initWidth = 526;
        private const int _initHeight = 120;
        /// <summary>
        /// Read by initWebview as the page to load; nothing in this class assigns it.
        /// </summary>
        protected String sourceUrl;

        public WebviewProgressForm(int progressTimeOut = 80000)
        {

            logWriter = new LogWriter("Logger start", false);
            timerTimeout = new Timer();
            generalFunctions2 = new GeneralFunctions2();
            _progressTimeOut = progressTimeOut;

            // Hooked here so window settings are saved on every close.
            FormClosing += WebviewProgressForm_FormClosing;
        }

        /// <summary>
        /// A stopped WinForms timer restarts its full interval on Start, so resuming gives the
        /// user's wait no carry-over.
        /// </summary>
        public void WaitingForUserAction(bool isWaiting)
        {
            if(isWaiting)
            {
                _stopTimerTimeout();
            }
            else
            {
                _startTimerTimeout();
            }
        }

        private void _stopTimerTimeout()
        {
            if(timerTimeout != null)
            {
                timerTimeout.Stop();
            }
        }

        private void _startTimerTimeout()
        {
            if(timerTimeout != null)
            {
                timerTimeout.Start();
            }
        }

        /// <summary>
        /// Replaces timerTimeout with a fresh enabled timer whose Tick ends the application, then
        /// places the window from saved settings.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();

            timerTimeout = new Timer();
            timerTimeout.Interval = _progressTimeOut;
            timerTimeout.Enabled = true;
            timerTimeout.Tick += TimerTimeout;
            timerTimeout.Start();
            LoadInitWindowSettings();
        }



        /// <summary>
        /// webView, webView2 and webViewTools stay null until this completes, so getBaseUrl and any
        /// tool call depend on it having run.
        /// </summary>
        public async Task initWebview()
        {
            this.webView2 = await new WebViewComponent(sourceUrl).getWebView2();
            this.webView = webView2.CoreWebView2;
            this.webViewTools = new WebViewTools(webView2);
            this.Controls.Add(webView2);
        }

        public string getBaseUrl()
        {
            // Only scheme and host are kept, so any port, path and query are dropped.
            return webView2.Source.Scheme + "://" + webView2.Source.Host;
        }


        /// <summary>
        /// Fires when the interval passes with the timer running; it writes an error result and
        /// exits.
        /// </summary>
        private void TimerTimeout(object sender, EventArgs e)
        {
            ThreadAbortFunction("Nie udało się podpisać - zbyt długi czas oczekiwania", true);
        }

        protected void ThreadAbortFunction(string outData, bool error = false)
        {
            // The result is written before Application.Exit so it is recorded even though the app
            // stops.
            LogWriter.ResultFile(outData, error, 1, true);
            Application.Exit();
        }

        public override void ShowBrowser(bool manualShow = false)
        {
            // Stops the timeout while the user has the browser, so work in the page cannot trigger
            // the abort.
            timerTimeout.Stop();
            base.ShowBrowser(manualShow);
            progressBar.Visible = false;
            MaximizeBox = true;
            LoadWindowSettings();
            TopMost = false;
        }

        public override bool HideBrowser()
        {
            // The window is reshaped only when the base class reports it hid the browser;
            // otherwise the timer is left as it was.
            if (base.HideBrowser())
            {
                timerTimeout.Start();
                progressBar.Visible = true;
                MaximizeBox = false;
                TopMost = true;
                WindowState = FormWindowState.Normal;
                // Restores the compact size and centres it, ignoring any saved position.
                ClientSize = new Size(_initWidth, 88);
                CenterToScreen();
                return true;
            }
            return false;
        }

        private void WebviewProgressForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWindowSettings();
        }

        private void LoadInitWindowSettings()
        {
            var settings = Properties.Settings.Default;
            // All three settings must parse and the index must be below the screen count, or the
            // window is centred instead.
            if (
                   int.TryParse(settings.WindowPositionX, out int left) &&
                   int.TryParse(settings.WindowPositionY, out int top) &&
                   int.TryParse(settings.WindowScreen, out int savedScreenIdx) &&
                   savedScreenIdx < Screen.AllScreens.Length
               )
            {
                Rectangle screen = Screen.AllScreens[savedScreenIdx].WorkingArea;
                // Clamps so the window fits the saved screen's working area. With a working area
                // from 0 to 1920 and a saved left of 1800, left becomes min(1800, 1920-526)=1394,
                // then max(0, 1394)=1394.
                left = Math.Max(screen.Left, Math.Min(left, screen.Right - _initWidth));
                top = Math.Max(screen.Top, Math.Min(top, screen.Bottom - _initHeight));
                
                Left = left;
                Top = top;
                Width = _initWidth;
                Height = _initHeight;
            }
            else
            {
                CenterToScreen();
            }
        }

        private void LoadWindowSettings()
        {
            var settings = Properties.Settings.Default;
            if (
                   int.TryParse(settings.WindowPositionX, out int left) &&
                   int.TryParse(settings.WindowPositionY, out int top) &&
                int.TryParse(settings.WindowWidth, out int width) &&
                int.TryParse(settings.WindowHeight, out int height) &&
                int.TryParse(settings.WindowScreen, out int savedScreenIdx) &&
                   savedScreenIdx < Screen.AllScreens.Length
               )
            {
                // Both dimensions must exceed 800x600; a smaller saved size is not restored and
                // the window is maximized instead.
                if (width > 800 && height > 600)
                {
                    Rectangle screen = Screen.AllScreens[savedScreenIdx].WorkingArea;
                    // Same clamping as the initial placement, but using the saved width and
                    // height.
                    left = Math.Max(screen.Left, Math.Min(left, screen.Right - width));
                    top = Math.Max(screen.Top, Math.Min(top, screen.Bottom - height));
                    Left = left;
                    Top = top;
                    Width = width;
                    Height = height;
                }
                else
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            else
            {
                WindowState = FormWindowState.Maximized;
            }

            // Checked last so a saved maximized state overrides any restored bounds.
            if (bool.TryParse(settings.WindowMaximized, out bool maximized) && maximized)
            {
                WindowState = FormWindowState.Maximized;
            }
        }

        private void SaveWindowSettings()
        {
            var settings = Properties.Settings.Default;
            settings.WindowMaximized = (WindowState == FormWindowState.Maximized).ToString();
            // When maximized, RestoreBounds holds the normal-state bounds, so the unmaximized size
            // is what gets remembered.
            Rectangle bounds = WindowState == FormWindowState.Maximized ? RestoreBounds : Bounds;
            // Uses the same 800x600 threshold as LoadWindowSettings; Save runs only inside this
            // branch.
            if (bounds.Width > 800 && bounds.Height > 600)
            {
                settings.WindowPositionX = bounds.Left.ToString();
                settings.WindowPositionY = bounds.Top.ToString();
                settings.WindowWidth = bounds.Width.ToString();
                settings.WindowHeight = bounds.Height.ToString();
                Screen currentScreen = Screen.FromControl(this);
                // Stores the index of the form's screen within Screen.AllScreens for
                // LoadWindowSettings to look up.
                settings.WindowScreen = Array.IndexOf(Screen.AllScreens, currentScreen).ToString();
                settings.Save();
            }
        }

    }
}
