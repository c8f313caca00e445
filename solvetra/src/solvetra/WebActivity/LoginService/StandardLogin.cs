/*
 * Drives a multi-step login in a WebView2 hosted by WebviewProgressForm. HandleLoginSteps
 * subscribes CheckUrl to NavigationCompleted and WebView_WebMessageReceived to web messages. After
 * each navigation, CheckUrl injects helper scripts and a back button, then matches the URL against
 * known login, consent and error pages to click buttons, fill credentials from the parser or call
 * ShowBrowser(false). Two timers started in the constructor poll the page while isShown is false.
 * One-shot flags keep repeated navigations from re-running the auto-submit, the 'Profil Zaufany'
 * click and the remind-later click.
 */
using System.Threading;
using Microsoft.Web.WebView2.Core;
using solvetra.classes;
using System;
using System.Windows.Forms;
using solvetra.ParamsParser;
using solvetra.WebActivity.AlertService;
using System.Threading.Tasks;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.classes.Helpers;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace solvetra.WebActivity.LoginService
{
    public class StandardLogin
    {
        private IParser _parser;
        private string _lastUrl = "";
        private bool _startLogin;
        /// <summary>
        /// Set when the 'Profil Zaufany' element is clicked on the non-ssot login page. It is never
        /// reset, so that click happens at most once per instance.
        /// </summary>
        private bool _redirectToMobywatel;
        /// <summary>
        /// True only when both epuapLogin and epuapPass are non-empty. It is fixed at construction
        /// and selects the credential-based routes in CheckUrl.
        /// </summary>
        private bool _mObywatelAuth;
        /// <summary>
        /// Makes the remind-later attempt on the publicity page happen only on the first visit,
        /// whatever its outcome.
        /// </summary>
        private bool _publicityReminderClick;
        private readonly WebViewTools _webViewTools;
        /// <summary>
        /// When true, the activity timer does not call ShowBrowser(false) for an unchanged URL. The
        /// error timer and CheckUrl ignore it.
        /// </summary>
        private bool _waitForUser;
        public bool waitForUser
        {
            get { return _waitForUser; }
            set { _waitForUser = value; }
        }
        private WebviewProgressForm _webviewProgressForm;

        private readonly System.Windows.Forms.Timer _errorTimer;
        private readonly System.Windows.Forms.Timer _activityCheckTimer;
        private long _lastCheckUrlMilliSeconds;
        
        public StandardLogin(WebviewProgressForm webviewProgressForm, IParser ParamsParser, string loginPrefix = null)
        {
            _loginPrefix = loginPrefix;
            _webviewProgressForm = webviewProgressForm;
            _parser = ParamsParser;
            _mObywatelAuth = !string.IsNullOrEmpty(_parser.epuapLogin) && !string.IsNullOrEmpty(_parser.epuapPass);
            _webViewTools = new WebViewTools(_webviewProgressForm.webView2);
            _errorTimer = new System.Windows.Forms.Timer();
            _errorTimer.Interval = 1000;
            // Both timers run from construction onward, before HandleLoginSteps subscribes to
            // navigation events, and their handlers run on the UI thread.
            _errorTimer.Enabled = true;
            _errorTimer.Tick += ErrorTimerOnTick;
            _errorTimer.Start();
            _activityCheckTimer = new System.Windows.Forms.Timer();
            _activityCheckTimer.Interval = 15000;
            _activityCheckTimer.Enabled = true;
            _activityCheckTimer.Tick += ActivityCheckTimerOnTick;
            _activityCheckTimer.Start();
        }
        
        /// <summary>
        /// Every 15 seconds, while isShown is false, compares the page URL with the one from the
        /// previous tick. ExecuteScriptAsync returns JSON, so both values are quoted strings. On
        /// the first tick _lastUrl is "", so nothing happens. If the next tick reads the same URL,
        /// no navigation happened in between and ShowBrowser(false) is called unless waitForUser is
        /// set.
        /// </summary>
        private async void ActivityCheckTimerOnTick(object sender, EventArgs e)
        {
            if (!_webviewProgressForm.isShown)
            {
               var currentUrl = await _webviewProgressForm.webView.ExecuteScriptAsync("location.href");

               if (currentUrl == _lastUrl && !waitForUser)
               {
                   _webviewProgressForm.ShowBrowser(false);
               }
             
               // Updated on every tick while the form is hidden, so the comparison is always
               // against the previous tick.
               _lastUrl = currentUrl;
            }
        }
        
        /// <summary>
        /// Every second, while isShown is false, evaluates one boolean expression over the page. It
        /// checks for a server-communication error text or any of the listed modal, alert and
        /// overlay elements. The result is JSON, so a match arrives as the string "true".
        /// </summary>
        private async void ErrorTimerOnTick(object sender, EventArgs e)
        {
            if (!_webviewProgressForm.isShown)
            {
                var checkErrorScript = "document.body.innerText.includes('Błąd komunikacji z serwerem') || " +
                                       "document.querySelector('[data-testid=\"e-deliveries-no-consent-modal__primary-button\"]') != null || " +
                                       "document.querySelector('[data-testid=\"retry-error-modal__title\"]') != null || " +
                                       "document.querySelector('#login-error-alert') != null || " + 
                                       "document.querySelector('#confirm-tp-signing-push-warning-overlay') != null || " +
                                       "document.querySelector('#confirm-tp-signing-push-overlay') != null";
                
                var result = await _webviewProgressForm.webView.ExecuteScriptAsync(checkErrorScript);
                
                if (result == "true")
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
        }

        /// <summary>
        /// Dereferences CoreWebView2, so it must run after the control's core is initialized. Each
        /// call adds another subscription of both handlers.
        /// </summary>
        public void HandleLoginSteps()
        {
            _webviewProgressForm.webView2.CoreWebView2.NavigationCompleted += CheckUrl;
            _webviewProgressForm.webView2.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
        }
        
        /// <summary>
        /// A page script can post the string goBack to step back in history. The message is ignored
        /// when there is no entry to go back to.
        /// </summary>
        void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (e.TryGetWebMessageAsString() == "goBack" && _webviewProgressForm.webView2.CoreWebView2.CanGoBack)
            {
                _webviewProgressForm.webView2.CoreWebView2.GoBack();
            }
        }
        private string _loginPrefix;
        
        /// <summary>
        /// Runs after every completed navigation. Each check tests the current Source either as a
        /// prefix (IndexOf == 0) or as a substring (IndexOf &gt; -1). Some branches return early,
        /// while others fall through, so one URL can trigger more than one block. Being async void,
        /// overlapping navigations can interleave their awaits.
        /// </summary>
        private async void CheckUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _lastCheckUrlMilliSeconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var absoluteUri = _webviewProgressForm.webView.Source;
            // Logs the URL to the page console. Serialization quotes and escapes it as a
            // JavaScript string literal.
            await _webviewProgressForm.webView.ExecuteScriptAsync("console.log(" + JsonConvert.SerializeObject(absoluteUri ?? "") + ")");
            // LoadJsScript is async void and not awaited, so the embedded script may still be
            // running when the steps below start.
            LoadJsScript();

            await _webViewTools.CreateBackButton();
            
            // A non-200 status calls ShowBrowser(false) but does not stop the URL checks that
            // follow.
            if (e.HttpStatusCode != 200)
            {
                _webviewProgressForm.ShowBrowser(false);
            }
            
            // Prefix match that returns before every later check. Because of this, the substring
            // check for the same address further down is reached only when that address appears
            // later in the URL.
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/zmiana-regulaminu.npi", StringComparison.Ordinal) == 0)
            {
                _webviewProgressForm.ShowBrowser(false);
                return;
            }
            
                  
            // On this login realm, a configured epuapLogin clicks the link in the first content
            // section; otherwise ShowBrowser(false) is called. Either way the method returns.
            if (absoluteUri.IndexOf("https://logowanie.biznes.gov.pl/login/realms/logowanie", StringComparison.Ordinal) == 0)
            {
                if (!string.IsNullOrEmpty(_parser.epuapLogin))
                {
                     await _webviewProgressForm.webView.ExecuteScriptAsync(@"document.querySelector(""#insidecontent > section:nth-child(1) > div > a"").click()");
                }
                else
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
                
                return;
            }
            
            // Accepts the cookie consent, then clicks the button of the PESEL-based external login
            // method. There is no return, so later checks still run for this URL.
            if (absoluteUri.IndexOf("https://login.mf.gov.pl/Account/Select?ReturnUrl", StringComparison.Ordinal) == 0)
            {
                await _webViewTools.GetElementById("cookieConsentButton", ".click()");
                await _webViewTools.clickElementByRawSelector("#external-cncbi-with-Pesel-login-method button");
            }

            if (absoluteUri.IndexOf("https://www.zus.pl/ezus/logowanie/login-profil-zaufany") > -1)
            {
                _webviewProgressForm.HideBrowser();
            }
            
            if (absoluteUri == "https://www.zus.pl/ezus/uzupelnienie-danych/pierwszy-krok")
            {
                _webviewProgressForm.ShowBrowser(false);
            }
            
            // Exact matches only: the login page itself and its logged-out variant.
            if (absoluteUri == "https://www.zus.pl/ezus/logowanie" || absoluteUri == "https://www.zus.pl/ezus/logowanie?npi-logged-out=true")
            {
                _webviewProgressForm.Progress(10,"Rozpoczęcie logowania");

                // The pause gives the cookie modal time to render before the existence check. If
                // the modal appears later, it is not dismissed.
                await Task.Delay(500);
                if (await _webViewTools.ElementExist(".cookie-consent-modal"))
                {
                    await _webviewProgressForm.webView.ExecuteScriptAsync("document.querySelector('.cookie-consent-modal .eds-button-third').click();");
                }
                if (!string.IsNullOrEmpty(_parser.epuapLogin))
                {
                    await _webviewProgressForm.webView.ExecuteScriptAsync(@"document.querySelector('[data-testid=""login-methods-gov""]').click()");
                }
                else
                {
                     _webviewProgressForm.ShowBrowser(false);
                }
                
                return;
            }

            if (absoluteUri.IndexOf("https://www.zus.pl/ezus/wybor-kontekstu") > -1)
            {
                _webviewProgressForm.ShowBrowser(false);
            }
               
            if(absoluteUri.IndexOf("https://www.zus.pl/portal/zmiana-regulaminu.npi") > -1)
            {
                _webViewTools.ClickElementById("zusnpi_button_Button_1_label");
                return;
            }
            
            if(absoluteUri.IndexOf("https://login.mobywatel.gov.pl/#/") > -1)
            {
                _webviewProgressForm.ShowBrowser(false);
                return;
            }
            
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/logowanie.npi") > -1)
            {
                if (!_mObywatelAuth)
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
                else
                {
                    _webviewProgressForm.webView.Navigate("https://www.zus.pl/portal/riu/logowanie-wezlem-krajowym.npi");
                }
            }
                        
            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/pages/publicity") > -1 && !_publicityReminderClick)
            {
                _publicityReminderClick = true;
                // The colon in the remind-later button's id is backslash-escaped for CSS selector
                // syntax. The click itself uses the raw id. If the button is not found and the
                // form is not shown, ShowBrowser(false) is called.
                if (await _webviewProgressForm.webViewTools.WaitForElement("#form\\\\:remindLaterBtn", 500, 5))
                {
                    _webviewProgressForm.webViewTools.ClickElementById("form:remindLaterBtn");
                }
                else if(!_webviewProgressForm.isShown)
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
            
            // Matches ssot URLs on either the prefixed or the bare host. With a login set, it
            // calls HideBrowser and waits for app-login-page. It then clicks the button of the
            // tile that contains the .wds-icon-web-pz icon. Optional chaining turns the click into
            // a no-op if any step finds nothing.
            if(absoluteUri.IndexOf("https://" + _loginPrefix + "login.gov.pl/login/login?ssot=") > -1 ||
               absoluteUri.IndexOf("https://login.gov.pl/?ssot=") > -1)
            {
                if (!string.IsNullOrEmpty(_parser.epuapLogin))
                {
                    _webviewProgressForm.HideBrowser();
                    if (await _webviewProgressForm.webViewTools.WaitForElement("app-login-page", 500, 100))
                    {
                        await _webviewProgressForm.webView.ExecuteScriptAsync("document.querySelector('app-login-method-tile .wds-icon-web-pz')?.closest('app-login-method-tile')?.querySelector('button')?.click();");
                    }
                    else
                    {
                        _webviewProgressForm.ShowBrowser(false);
                    }
                }
                else
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
            else if (absoluteUri.IndexOf("https://" + _loginPrefix + "login.gov.pl/login/login") > -1 && _mObywatelAuth && !_redirectToMobywatel)
            {
                _redirectToMobywatel = true;
                await _webviewProgressForm.webView.ExecuteScriptAsync("document.getElementById('Profil Zaufany').click()");
            }
            
            // Fills the username and password into app-login-view and clicks submit.
            // ShowBrowser(false) follows as soon as the submit click returns.
            if (absoluteUri.IndexOf("https://" + _loginPrefix + "pz.gov.pl/ui/au/login?prid") > -1 && !string.IsNullOrEmpty(_parser.epuapLogin) && !string.IsNullOrEmpty(_parser.epuapPass))
            {
                _webviewProgressForm.HideBrowser();

                await _webviewProgressForm.webViewTools.SetInputBySelector("app-login-view input#username", _parser.epuapLogin, "", false, "");
                await _webviewProgressForm.webViewTools.SetInputBySelector("app-login-view input#password", _parser.epuapPass, "", false, "");
                await _webviewProgressForm.webViewTools.clickElementByRawSelector("app-login-view [type=\"submit\"]");

                _webviewProgressForm.ShowBrowser(false);
            }
            
            if (absoluteUri.IndexOf("https://" + _loginPrefix + "pz.gov.pl/dt/login/login") > -1)
            {
                _webviewProgressForm.Title = "Logowanie";

                // All three checks run before the fields are filled, so they describe the page as
                // it loaded.
                var existErrors = await _webviewProgressForm.webViewTools.ElementByIdExist("nFormsErrorMessage");
                var userHasAuthData = !string.IsNullOrEmpty(_parser.epuapLogin) && !string.IsNullOrEmpty(_parser.epuapPass);
                var popupExist = await _webviewProgressForm.webViewTools.ElementExist("#popup div");
                var pushOverlayFormExist = await _webviewProgressForm.webViewTools.ElementExist("#push_overlay_form");
                
                if (_parser.epuapLogin != "")
                {
                    await _webviewProgressForm.webViewTools.SetValueElementById("loginForm:login", _parser.epuapLogin);
                }
                if (_parser.epuapPass != "")
                {
                    await _webviewProgressForm.webViewTools.SetValueElementById("loginForm:hasło", _parser.epuapPass);
                }

                // Auto-submit happens at most once, because _startLogin is set before the page
                // clicks the button one second later. For example, a first visit with both
                // credentials and no error, popup or overlay submits. A return visit that shows
                // nFormsErrorMessage takes the else branch instead.
                if (userHasAuthData && !existErrors && !_startLogin && !popupExist && !pushOverlayFormExist)
                {
                    _startLogin = true;
                    await _webviewProgressForm.webView.ExecuteScriptAsync("setTimeout(function(){document.getElementById('loginForm:loginButton').click();},1000);");
                }
                else if (existErrors || !_startLogin || popupExist || pushOverlayFormExist)
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
        }

        /// <summary>
        /// Injects the embedded LoginScripts.js resource into the current document. CheckUrl calls
        /// it on every navigation because a script run this way belongs to the page it ran in.
        /// </summary>
        private async void LoadJsScript()
        {
            if (_webviewProgressForm.webView != null)
            {
                await _webviewProgressForm.webView.ExecuteScriptAsync(EmbeddedResourceReader.ReadEmbeddedResource("solvetra.classes.WebActivity.Login.LoginScripts.js"));
            }
        }
    }
}
