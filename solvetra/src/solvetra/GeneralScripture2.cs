/*
 * Automates sending a general letter to a public institution through the ministry's online form in
 * a WebView2 browser, then fetches the resulting UPP confirmation from ePUAP. CheckUrl runs after
 * each completed navigation and acts on URL prefixes or substrings. It clicks through login pages
 * and fills the login form from the parsed parameters. Once the user has picked a context and the
 * form page loads, SendScriptureFormData builds the form JSON and posts it with the page's NF_WID
 * session header. Boolean status fields carry progress from one navigation to the next, switching
 * CheckUrl from login handling to UPP retrieval. Results are reported through SendDataStatus,
 * which writes a JSON status to the result file and exits the application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.classes.FileOperation;
using solvetra.classes.Models;
using solvetra.WelteTix;
using solvetra.Properties;
using solvetra.WebActivity;
using solvetra.WebActivity.AlertService;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using  solvetra.classes.wse.epuap;
using MessageBox = System.Windows.Forms.MessageBox;
using solvetra.ParamsParser;
using solvetra.projects;

namespace solvetra
{
    /// <summary>
    /// Form for one letter submission. The parser supplies the credentials, department, title,
    /// content and attachment folder. The browser controls webView and webView2, the progress bar
    /// and the timeout timer come from the base class.
    /// </summary>
    public class GeneralScripture2 : WebviewProgressForm, IProject
    {
        private readonly GeneralScriptureParser _paramsParser;
        private string _dataFolderPath;
        /// <summary>
        /// Counts reloads after failed navigations; once it reaches 10, CheckUrl stops retrying and
        /// reports a connection error.
        /// </summary>
        private int _reloads;
        /// <summary>
        /// Set when the ePUAP context chooser page appears. The form page is filled only while this
        /// is set. It is cleared before filling, so a later reload of the form page does not submit
        /// twice.
        /// </summary>
        private bool _statusChooseContext;

        /// <summary>
        /// Department dictionary search; the department name is URL-escaped and appended as the
        /// term.
        /// </summary>
        private readonly string _departmentsUrl =
            "https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/dictionary/departments?term=";

        /// <summary>
        /// Set after the form data has been saved and signing requested. From then on CheckUrl runs
        /// only the signing and UPP retrieval branches.
        /// </summary>
        private bool _statusEnding;

        /// <summary>
        /// Set by SendDataStatus when a final status is written. The close handler checks it so
        /// that closing after a reported result adds no second, cancelled status.
        /// </summary>
        private bool _statusEnded;
        /// <summary>
        /// Set when the summary page appears after signing. Afterwards SendDataStatus turns every
        /// non-200 status into 200 with an empty message, since the letter has already been sent.
        /// </summary>
        private bool _statusSent;
        /// <summary>
        /// Guards the login page so credentials are filled and submitted at most once, even if the
        /// page reloads.
        /// </summary>
        private bool _startLogin;

        /// <summary>
        /// Stores the parser and sets the form creation page as the start URL; the number is passed
        /// on to the base constructor unchanged.
        /// </summary>
        public GeneralScripture2(GeneralScriptureParser paramsParser) : base(80000)
        {
            _paramsParser = paramsParser;
            sourceUrl =
                "https://moj.gov.pl/pismo-ogolne/usluga-online/pages/xf/create.do?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek&xFormsOrigin=EXTERNAL";
        }
        /// <summary>
        /// Entry point through the project interface; it only calls Init.
        /// </summary>
        void IProject.Start()
        {
            Init();
        }

        /// <summary>
        /// Asks how PDF attachments should be signed, then runs the chosen signing; the choice is
        /// saved in settings as the next default. The form is hidden and the timeout timer paused
        /// while the dialog and signing run, and both are restored afterwards. An empty choice
        /// reports a cancelled status. Nothing happens when the folder has no PDF files.
        /// </summary>
        private async Task SignPdfAttachmentsIfExists()
        {
            string[] pdfArray = FileHelper.GetPdfFilesFromDirectory(_paramsParser.attachmentsPath);

            if (pdfArray.Length != 0)
            {
                Hide();
                timerTimeout.Stop();
                var signSettings = Settings.Default;
                string signatureMethod = signSettings.AttachmentSignMethod;

                var messageBox = new MessageBoxRadio();
                var radios=new List<RadioItem>();
                radios.Add(new RadioItem(AttachmentSignMethods.BezPodpisu, "Nie podpisuj załączników"));
                radios.Add(new RadioItem(AttachmentSignMethods.Kwalifikowany, "Podpis kwalifikowany"));
                radios.Add(new RadioItem(AttachmentSignMethods.ProfilZaufany, "Profil zaufany"));

                string description =
                    "Zgodnie z uchwałą NSA deklaracje powinny być przed wysyłką podpisane podpisem kwalifikowanym, tak aby podpis był widoczny na druku deklaracji. ";

                // Only the count of non-PDF files goes into the message; those files are not
                // signed.
                var nonPdfFileArray =
                    FileHelper.GetNonPdfFiles(_paramsParser.attachmentsPath);
                if (nonPdfFileArray.Length != 0)
                {
                    description += string.Format("Zostaną podpisane tylko pliki PDF. Inne pliki niż PDF nie zostaną podpisane (liczba innych plików: {0}). ", nonPdfFileArray.Length);
                }

                description += "\n\nPliki PDF do podpisania: \n\n" + FileHelper.GetFileNamesFromDirectory(_paramsParser.attachmentsPath, "*.pdf", Environment.NewLine, " -");

                string tooltipText = "Zgodnie z uchwałą NSA deklaracje powinny być przed wysyłką podpisane podpisem kwalifikowanym,\n" +
                                  "tak aby podpis był widoczny na druku deklaracji. Zostaną podpisane tylko pliki PDF. Inne pliki\n" +
                                  " niż PDF nie zostaną podpisane (liczba innych plików: 1). Zgodnie z uchwałą NSA deklaracje powinny\n" +
                                  " być przed wysyłką podpisane podpisem kwalifikowanym, tak aby podpis był widoczny na druku deklaracji.\n" +
                                  " Zostaną podpisane tylko pliki PDF. Inne pliki niż PDF nie zostaną podpisane (liczba innych plików: 1). ";

                // The stored setting is preselected, and the returned string is compared with the
                // sign method constants below.
                string signMethodFromDialog = messageBox.FormRadioBox("Podpisywanie załączników", description, radios,
                    "Wybierz metodę podpisu", signatureMethod, tooltipText);
                signSettings.AttachmentSignMethod = signMethodFromDialog;
                signSettings.Save();

                if (signMethodFromDialog == AttachmentSignMethods.ProfilZaufany)
                {
                   await PodpiszZalacznikiProfilZaufany(pdfArray);
                }
                else if (signMethodFromDialog == AttachmentSignMethods.Kwalifikowany)
                {
                    await PodpiszZalacznikiPodpisKwalifikowany(_paramsParser.attachmentsPath);
                }
                else if(string.IsNullOrEmpty(signMethodFromDialog))
                {
                    SendDataStatus("err", 100, "Operacja została przerwana przez użytkownika");
                }

                timerTimeout.Start();
                Show();
            }
        }

        /// <summary>
        /// Shows the version, centres the form and sets progress to 0 before handing over to the
        /// base start.
        /// </summary>
        public override bool Start()
        {
            SystemVersion.Show();
            StartPosition = FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");

            return base.Start();
        }

        /// <summary>
        /// Builds the base components and the browser, creates a unique temporary data folder path
        /// and registers its deletion on application exit. It then shows a notice in a blocking
        /// dialog and reports a cancelled status, which writes the result and exits through
        /// ThreadAbortFunction.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();
            await initWebview();
            _dataFolderPath = Path.GetTempPath() + "WebView2DataFolder_" + Guid.NewGuid();
            Application.ApplicationExit += ApplicationOnApplicationExit;
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", _dataFolderPath);
            MessageBox.Show("Od 1 stycznia 2026 roku załatwisz sprawy Urzędowe przez internet i skorzystasz z e-usług, tylko jeśli masz skrzynkę do e-Doręczeń. Skorzystaj z formularza 'Pismo ogólne (e-Doręczenia).'");
            SendDataStatus("err", 100, "Operacja została przerwana przez użytkownika");
        }

        /// <summary>
        /// Reports a 400 timeout error; like every SendDataStatus call, this ends the run.
        /// </summary>
        private void aTimer_Tick(object sender, EventArgs e)
        {
            SendDataStatus("err", 400,
                "Nie udało się wczytać danych - zbyt długi czas oczekiwania. Prosimy spróbować ponownie wysłać pismo.");
        }

        /// <summary>
        /// Deletes the temporary data folder on exit, sleeping one second before each try.
        /// Exceptions are swallowed and the delete retried, giving at most 11 attempts (i from 0 to
        /// 10).
        /// </summary>
        private void ApplicationOnApplicationExit(object sender, EventArgs e)
        {
            if (_dataFolderPath != null)
            {
                int i = 0;
                do
                {
                    try
                    {
                        Thread.Sleep(1000);
                        Directory.Delete(_dataFolderPath, true);
                        break;
                    }
                    catch (Exception)
                    {
                        i++;
                    }
                } while (i <= 10);
            }
        }

        /// <summary>
        /// Acts only when no final status has been written yet. If the letter was already sent, the
        /// user is told the UPP could not be loaded. If the user closed the window, a cancelled
        /// status is reported, which SendDataStatus turns into 200 when the letter was sent.
        /// </summary>
        protected override void ProgressForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (!_statusEnded)
            {
                if (_statusSent)
                {
                    MessageBox.Show(
                        "Pismo ogólne zostało wysłane, jednak nie udało się wczytać Urzędowego Poświadczenia Przedłożenia (UPP). Prosimy sprawdzić w ePUAP, czy pismo zostało poprawnie wysłane.");
                }

                if (e.CloseReason == CloseReason.UserClosing)
                {
                    if (_statusEnded == false)
                    {
                        SendDataStatus("err", 100, "Operacja została przerwana przez użytkownika");
                    }
                }
            }
        }

        /// <summary>
        /// Navigation-completed handler that drives the whole flow. IndexOf == 0 tests a URL prefix
        /// and &gt; -1 a substring. Several checks can match one URL, and they run in order.
        /// </summary>
        private async void CheckUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            
            var url = webView.Source;
            // A failed navigation is retried after 2 seconds, but only while the progress bar is
            // visible and the page is not about:blank. After 10 reloads a connection error ends
            // the run.
            if (!e.IsSuccess && !url.Contains("about:blank") && progressBar.Visible)
            {
                if (_reloads < 10)
                {
                    _reloads++;
                    await Task.Delay(2000);
                    webView.Reload();
                }
                else
                {
                    SendDataStatus("err", 400,
                        "Nie ma połączenia z internetem w Edge dla strony: " + url +
                        ". Prosimy włączyć internet i spróbować ponownie");
                }
            }

            // Skips the trusted profile publicity page through its remind-later button.
            if (url.IndexOf("https://pz.gov.pl/dt/pages/publicity", StringComparison.Ordinal) > -1)
            {
                _clickElementById("form:remindLaterBtn");
            }

            // The context choice is left to the user; the flag makes the form page trigger filling
            // when it loads next.
            if (url.IndexOf("https://serwis.epuap.gov.pl/mlpz/chooseContext", StringComparison.Ordinal) == 0)
            {
                Alert2.Show(webView2, "Wybierz odpowiedni kontekst");
                _statusChooseContext = true;
                ShowBrowser(false);
            }

            // After the form is saved, only the signing and UPP steps below apply; the return at
            // the end keeps the login branches from running.
            if (_statusEnding)
            {
                var previewPage = false;
                // The preview element is waited for before the user is asked to sign; in testing
                // mode the run ends here with TEST_PASSED.
                if (url.IndexOf("https://podpis.gov.pl/ui/wp/",StringComparison.Ordinal) == 0)
                {
                    previewPage = await webViewTools.WaitForElement("app-preview-document-page-v2",500,4);
                }
                if (url.IndexOf("https://podpis.gov.pl/ui/wp/",StringComparison.Ordinal) == 0 & previewPage)
                {
                    Alert2.Show(webView2, "Przejrzyj dokument i kliknij Podpisz");
                    if (_paramsParser.testing)
                    {
                        ThreadAbortFunction(0, "TEST_PASSED");
                    }
                    ShowBrowser(false);
                }

                // The summary page means the signed letter was sent. The beforeunload listeners
                // are removed so leaving the page raises no prompt, then the ePUAP portal is
                // opened on the way to the received documents.
                if (url.IndexOf("https://moj.gov.pl/nforms/engine/ng/index?summary=true#", StringComparison.Ordinal) == 0)
                {
                    _statusSent = true;
                    Progress(60, "Pobieranie UPP");
                    HideBrowser();
                    
                    await webView.ExecuteScriptAsync("window.removeAllListeners('beforeunload');");
                    webView2.Source = new Uri("https://epuap.gov.pl/wps/myportal");
                }

                if (url.IndexOf("https://epuap.gov.pl/wps/myportal", StringComparison.Ordinal) == 0)
                {
                    HideBrowser();
                    Progress(70, "Pobieranie UPP");
                    webView2.Source = new Uri("https://epuap.gov.pl/warehouse/jsf/received.xhtml");
                }

                // Scans the first 10 rows of the received list for a thread whose subject is the
                // letter title plus ".xml". On a match it opens the thread and reads the document
                // link, using the same row index in the inner table. The href after its first 60
                // characters becomes the id of a content URL, whose page is handled below. If no
                // row matches, 200 with an empty value is reported.
                if (url.IndexOf("https://epuap.gov.pl/warehouse/jsf/received.xhtml", StringComparison.Ordinal) == 0)
                {
                    Progress(80, "Pobieranie UPP");
                    for (int i = 0; i < 10; i++)
                    {
                        var title = await _getElementById("threadsForm:threadsDataTable:" + i +
                                                          ":linkSubjectThread", ".innerText", 1000);
                        if (title == _paramsParser.signatureTitle + ".xml")
                        {
                            // ReSharper disable once StringLiteralTypo
                            _clickElementById("threadsForm:threadsDataTable:" + i + ":linkSubjectThread");
                            // The 10-second timeout gives the thread's documents time to appear
                            // after the click.
                            var fileHref = await _getElementById("threadsForm:threadsDataTable:" + i +
                                                                 ":threadDocumentsDataTable:" + i + ":linkSubject1", ".href", 10000);
                            if (fileHref != null && fileHref != "")
                            {
                                fileHref = "https://epuap.gov.pl/warehouse/feDocContent?id=" +
                                           fileHref.Substring(60) + "&type=EPUAP_XML";
                                webView2.Source = new Uri(fileHref);
                                return;
                            }
                        }
                    }

                    SendDataStatus("value", 200, "");
                }

                // The UPP is the innerHTML of the first element with class tekst, returned as the
                // 200 value.
                if (url.IndexOf("https://epuap.gov.pl/warehouse/feDocContent?id=", StringComparison.Ordinal) == 0)
                {
                    Progress(90, "Pobieranie UPP");
                    var upp = await _getElementByClass("tekst", 0, ".innerHTML");
                    SendDataStatus("value", 200, upp);
                }

                return;
            }


            // ePUAP login page: moves on to the trusted profile login and shows 10%.
            if (url.IndexOf("https://serwis.epuap.gov.pl/mlpz/login?ORIGIN=nforms_PismoOgolneDoPodmiotuPublicznego",
                    StringComparison.Ordinal) > -1)
            {
                _clickElementById("js-go-to-pz-button");
                Progress(10, "Logowanie");
            }

            // The first URL is lower-cased before matching and the second is not; either error
            // page ends the run with a login error.
            if (url.ToLower().IndexOf("https://login.mf.gov.pl/home/error", StringComparison.Ordinal) >
                -1 || url.IndexOf("https://login.gov.pl/login/pages/error/internal.jsp", StringComparison.Ordinal) == 0)
            {
                SendDataStatus("err", 400, "Błąd logowania - spróbuj ponownie");
            }

            // A page with this title ends the run, and return skips the remaining checks.
            if (webView.DocumentTitle == "Strona chwilowo niedostępna")
            {
                SendDataStatus("err", 400,
                    "Strona epit.podatki.gov.pl jest chwilowo niedostępna. Spróbuj ponownie później.");
                return;
            }


            if (url.IndexOf("https://pz.gov.pl/dt/pages/transferContactDetailsToRDK",
                    StringComparison.Ordinal) > -1)
            {
                HideBrowser();
                _clickElementById("Form:remindLaterBtn");
            }

            if (url.IndexOf("https://login.mf.gov.pl/connect/authorize/callback", StringComparison.Ordinal) == 0)
            {
                Progress(40, "Logowanie");
            }

            // With a login supplied, the trusted profile option is clicked automatically; without
            // one the browser is shown so the user logs in by hand.
            if (url.IndexOf("https://login.gov.pl/login/login?ssot=", StringComparison.Ordinal) > -1)
            {
                Progress(20, "Logowanie");
                if (_paramsParser.epuapLogin != "")
                {
                    _clickElementById("go-pz");
                }
                else
                {
                    ShowBrowser(false);
                }
            }

            // Fills the login and password once. The login button is clicked only when the error
            // message lookup, made without waiting (timeout 0), returns null and both values read
            // back equal. Otherwise the page is scrolled to the top and shown to the user.
            if (url.IndexOf("https://pz.gov.pl/dt/login/login", StringComparison.Ordinal) > -1)
            {
                if (_paramsParser.epuapLogin != "" && !_startLogin)
                {
                    _startLogin = true;
                    Progress(30, "Logowanie");
                    var setLoginResult = await _setValueElementById("loginForm:login", _paramsParser.epuapLogin);
                    var setPasswordResult = await _setValueElementById("loginForm:hasło", _paramsParser.epuapPass);
                    if (await _getElementById("nFormsErrorMessage",".innerText",0) == null &
                        setLoginResult & setPasswordResult)
                    {
                        await webView.ExecuteScriptAsync(
                            "document.getElementById('loginForm:loginButton').click();"
                        );
                    }
                    else
                    {
                    
                    await webView2.ExecuteScriptAsync(
                        "window.scrollTo(0,0)");
                    ShowBrowser(false);
                    }
                }
                else
                {
                    ShowBrowser(false);
                }
            }

            if (url.IndexOf("https://login.mf.gov.pl/mObywatel/AccessCode", StringComparison.Ordinal) ==
                0)
            {
                ShowBrowser(false);
            }

            // Login completed: progress 40, with the browser kept hidden until the form page.
            if (url == "https://login.gov.pl/login/SingleSignOnClientService" ||
                url.IndexOf("https://login.mf.gov.pl/connect/authorize/callback", StringComparison.Ordinal) > -1)
            {
                Progress(40, "Logowanie");
                HideBrowser();
            }

            // The form page is filled only after a context was chosen. On success the unload
            // listeners are removed, the signing page is opened, and _statusEnding switches
            // CheckUrl to the ending branch.
            if (url.IndexOf(
                    "https://moj.gov.pl/pismo-ogolne/usluga-online/engine/ng/index?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek", StringComparison.Ordinal) == 0)
            {
                HideBrowser();
                if (_statusChooseContext)
                {
                    Progress(50, "Wypełnianie pisma");

                    _statusChooseContext = false;
                    var result = await SendScriptureFormData();
                    if (result)
                    {
                        await webView.ExecuteScriptAsync("window.removeAllListeners('beforeunload');");
                        webView2.Source = new Uri("https://moj.gov.pl/nforms/engine/ng/document/sign");
                        _statusEnding = true;
                    }
                }
            }
        }

        /// <summary>
        /// The click is not awaited by callers, and timeout 0 runs it once without waiting for the
        /// element.
        /// </summary>
        private async void _clickElementById(string id)
        {
            await _getElementById(id, ".click()", 0);
        }


        /// <summary>
        /// Runs the JavaScript expression getElementById(id) followed by attr, such as ".innerText"
        /// or ".click()", and returns its unescaped result. With a positive timeout it first polls
        /// the element's outerHTML every 100 ms until that is non-null or the timeout is spent;
        /// 1000 ms gives up to 10 polls. The final expression runs even if the element never
        /// appeared. Any exception yields null.
        /// </summary>
        private async Task<string> _getElementById(string id, string attr = "", int timeout = 1000)
        {
            try
            {
                string elementHtml=null;
                if (timeout > 0)
                {
                    do
                    {
                        elementHtml = await webView.ExecuteScriptAsync(
                            "document.getElementById('" + id + "').outerHTML");
                        elementHtml = Unescape(elementHtml);
                        
                        if (elementHtml!=null) break;
                        timeout -= 100;
                        await Task.Delay(100);
                    } while (timeout>0);
                }
                var result = await webView.ExecuteScriptAsync(
                    "document.getElementById('" + id + "')" + attr);
                return Unescape(result);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Evaluates attr on the index-th element with the given class, without waiting; exceptions
        /// yield null.
        /// </summary>
        private async Task<string> _getElementByClass(string className, int index, string attr = "")
        {
            try
            {
                var result = await webView.ExecuteScriptAsync(
                    $"document.getElementsByClassName('{className}')[{index}]{attr}");
                return Unescape(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Focuses and scrolls to the field, then assigns the value. JSON serialisation turns the
        /// value into a quoted JS string literal, so a value such as a"b arrives intact. A JS
        /// assignment evaluates to the assigned string, so true means the page returned exactly
        /// what was set. A null value is sent as "" but compared as null, so it gives false.
        /// </summary>
        private async Task<bool> _setValueElementById(string id, string value)
        {
            await _getElementById(id, ".focus()");
            await _getElementById(id, ".scrollIntoView()");
            var setResult = await _getElementById(id, ".value = " + JsonConvert.SerializeObject(value ?? ""));
            return setResult == value;
        }

        /// <summary>
        /// Final report. After the letter was sent, any non-200 status becomes 200 with an empty
        /// message. The message is logged and _statusEnded set, then the serialised status goes to
        /// ThreadAbortFunction with code 0, which writes the result file and exits.
        /// </summary>
        private void SendDataStatus(string type, int status, string message)
        {
            if (status != 200 && _statusSent)
            {
                status = 200;
                message = "";
            }

            var result = new GeneralScriptureStatus();
            result.status = status;
            result.value = message;
            result.type = type;
            SaveFileLog(message, true);
            _statusEnded = true;

            ThreadAbortFunction(0,JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Each call writes the message through a new LogWriter.
        /// </summary>
        protected void SaveFileLog(string logMessage, bool force = false)
        {
            new LogWriter(logMessage);
        }

        /// <summary>
        /// A nonzero code becomes an error status with that code. SendDataStatus then calls back
        /// here with 0, so the chain ends after one round.
        /// </summary>
        protected override void ThreadAbortFunction(int exitCode, string outData)
        {
            if (exitCode != 0)
            {
                SendDataStatus("err", exitCode, outData);
            }
            else
            {
                LogWriter.ResultFile(outData);
                Application.Exit();
            }
        }

        /// <summary>
        /// Runs the external signer on the attachment folder, with the log directory. A nonzero
        /// exit code ends the run with that code and advice about the card reader.
        /// </summary>
        private async Task PodpiszZalacznikiPodpisKwalifikowany(string attachmentFolderPath)
        {
            var externalProcessRunner = new ExternalProcessRunner();
            var args =
                $"old_test signpdf \"{_paramsParser.logDirectory}\" \"\" \"" +
                attachmentFolderPath + "\" \"pdfsha256\"";
            ExternalProcessResponse response = await externalProcessRunner.RunProcess("solveTra.exe", args);
            if (response.ExitCode != 0)
            {
                ThreadAbortFunction(response.ExitCode, "Wystąpił błąd podpisu elektronicznego. Prosimy włożyć kartę do czytnika podpisu elektronicznego, odłączyć i ponownie podłączyć czytnik elektroniczny lub zrestartować komputer i ponowić operację. Spróbuj też ponownie zainstalować swój e-podpis oraz sterowniki karty e-podpisu i zrestartuj komputer.");
            }
        }

        /// <summary>
        /// Signs the PDFs one at a time through the external program, passing the profile login and
        /// the password in Base64 (empty when none). A nonzero exit code ends the run with the
        /// process's error output.
        /// </summary>
        private async Task PodpiszZalacznikiProfilZaufany(string[] fileArray)
        {
            var passwordBase64 = "";
            if (!string.IsNullOrEmpty(_paramsParser.epuapPass))
            {
                byte[] passwordToBytes = Encoding.UTF8.GetBytes(_paramsParser.epuapPass);
                passwordBase64 = Convert.ToBase64String(passwordToBytes);
            }

            var runner = new ExternalProcessRunner();
            foreach (var fileName in fileArray)
            {
                var args = $"old_test pz_sign \"{_paramsParser.logDirectory}\" \"" + fileName + "\" \"" +
                           _paramsParser.epuapLogin +
                           "\" \"" + passwordBase64 + "\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\"";
                var result = await runner.RunProcess("solveTra.exe", args);
                if (result.ExitCode != 0)
                {
                    ThreadAbortFunction(result.ExitCode, result.Error);
                }
            }
        }

        /// <summary>
        /// Fills the letter through the form's API rather than the page. It finds the department,
        /// reads the user's data, uploads attachments, fills the JSON template and posts it. Lookup
        /// failures are written to the result file but do not stop the method; only a null response
        /// from the final POST returns false.
        /// </summary>
        private async Task<bool> SendScriptureFormData()
        {
            bool result = false;
            Alert2.Show(webView2, "Poczekaj, trwa wypełnianie pisma");

            var generalFunctionsObj = new GeneralFunctions2();
            // ExecuteScriptAsync returns the value JSON-encoded, so the surrounding quotes are
            // trimmed before it is used as the NF_WID header on every request below.
            var nfWid = await webView2.ExecuteScriptAsync("window.sessionStorage.getItem('NF_WID')");
            nfWid = nfWid.Trim('"');
            var departmentsData = await generalFunctionsObj.readRequest(_departmentsUrl + Uri.EscapeDataString(_paramsParser.departmentName),
                "application/json",
                "GET", null, webView2, new[] { "NF_WID: " + nfWid });



            var i = 0;
            var s = "";
            // Template with bracketed placeholders. string.Replace fills every occurrence, so
            // [Imie], [Nazwisko] and [PESEL] fill both the sender and the letter content. In
            // [[ZalacznikiDoPisma]] and [[Zalaczniki]] the outer brackets remain as JSON arrays.
            var sendData = "{\"Dokument\":{\"DaneDokumentu\":{\"idWybranegoBankuDlaPlatnosciKIR\":null,\"Adresat\":{\"Instytucja\":{\"Id\":\"[Id]\",\"NazwaInstytucji\":\"[NazwaInstytucji]\",\"Adres\":{\"KodPocztowy\":\"[KodPocztowy]\",\"Poczta\":\"[Poczta]\",\"Miejscowosc\":\"[Miejscowosc]\",\"Ulica\":\"[Ulica]\",\"Budynek\":\"[Budynek]\",\"Lokal\":\"[Lokal]\",\"Kraj\":\"[Kraj]\",\"Wojewodztwo\":\"[Wojewodztwo]\",\"Powiat\":\"[Powiat]\",\"Gmina\":\"[Gmina]\"},\"Kontakt\":{\"Email\":\"\",\"Telefon\":\"\"}},\"platnoscOnlineDostepna\":false},\"Adresaci\":[{\"name\":null,\"value\":null}],\"Nadawca\":{\"Osoba\":{\"PESEL\":\"[PESEL]\",\"Imie\":\"[Imie]\",\"ImieDrugie\":\"[DrugieImie]\",\"Nazwisko\":\"[Nazwisko]\",\"Adres\":{\"KodPocztowy\":\"\",\"Poczta\":\"\",\"Miejscowosc\":\"\",\"Ulica\":\"\",\"Budynek\":\"\",\"Lokal\":\"\",\"SkrytkaPocztowa\":\"\",\"Kraj\":\"\",\"Wojewodztwo\":\"\",\"Powiat\":\"\",\"Gmina\":\"\"},\"Kontakt\":{\"Email\":\"[Email]\",\"Telefon\":\"[Telefon]\"}}}},\"TrescDokumentu\":{\"PowodZlozeniaWniosku\":1,\"K1\":{\"Imie\":\"[Imie]\",\"Nazwisko\":\"[Nazwisko]\",\"NazwiskoCzlonPierwszy\":\"[Nazwisko]\",\"PESEL\":\"[PESEL]\",\"ZalacznikiDoPisma\":[[ZalacznikiDoPisma]],\"RodzajPisma\":\"[RodzajPisma]\",\"NazwaInnegoRodzajuPisma\":\"[NazwaInnegoRodzajuPisma]\",\"TytulPisma\":\"[TytulPisma]\",\"TrescPisma\":\"[TrescPisma]\",\"RezygnacjaEpuap\":false,\"RezygnacjaEpuapTekst\":null,\"AdresDoKorespondencji\":{\"wojewodztwo\":{\"id\":null,\"text\":\"\"},\"powiat\":{\"id\":null,\"text\":\"\"},\"gmina\":{\"id\":null,\"text\":\"\"},\"miejscowosc\":{\"id\":null,\"text\":\"\"},\"kodPocztowy\":\"\",\"ulica\":{\"id\":null,\"text\":\"\"},\"numerDomu\":\"\",\"numerLokalu\":\"\"}}},\"Zalaczniki\":[[Zalaczniki]]}}";

            try
            {
                dynamic parsedDepartments = JsonConvert.DeserializeObject(departmentsData);
                dynamic department;
                string id = "";
                string responseDepartmentUri="";
                // Walks the result items until one has a text and an ss3 equal to the requested
                // department URI. If none matches, indexing past the list throws, and the catch
                // logs s, the URIs seen so far joined with ", ".
                do
                {
                    department = parsedDepartments["items"][i];
                    i++;
                    id = (string)department["text"];
                    responseDepartmentUri = (string)department["ss3"];
                    s = s + responseDepartmentUri + ", ";
                
                } while (!(id!=null && responseDepartmentUri!=null && responseDepartmentUri==_paramsParser.departmentUri));

                // The id goes in unescaped. The other department fields are JSON-escaped, and a
                // missing field becomes empty.
                sendData = sendData.Replace("[Id]", (string)department["id"]);
                sendData = sendData.Replace("[NazwaInstytucji]", EscapeJson(id));
                sendData = sendData.Replace("[KodPocztowy]",
                    EscapeJson((string)department["ss11"]));
                sendData = sendData.Replace("[Poczta]", EscapeJson((string)department["ss12"]));
                sendData = sendData.Replace("[Miejscowosc]", EscapeJson((string)department["ss0"]));
                sendData = sendData.Replace("[Ulica]", EscapeJson((string)department["ss8"]));
                sendData = sendData.Replace("[Budynek]", EscapeJson((string)department["ss9"]));
                sendData = sendData.Replace("[Lokal]", EscapeJson((string)department["ss10"]));
                sendData = sendData.Replace("[Wojewodztwo]", EscapeJson((string)department["ss1"]));
                sendData = sendData.Replace("[Powiat]", EscapeJson((string)department["ss2"]));
                sendData = sendData.Replace("[Gmina]", EscapeJson((string)department["ss4"]));
                // Country is set empty.
                sendData = sendData.Replace("[Kraj]", "");
            }
            catch (Exception ex)
            {
                LogWriter.ResultFile("Błąd wczytywania danych. Nie udało się wczytać danych urzędu: " +
                                     _paramsParser.departmentName + ". Prosimy zgłosić ten błąd w firmie e-file (" + s + ").", true);
            }

            var attachmentsToScripture = "";
            var attachments = "";
            
            string[] fileArray = null;
            // A missing folder leaves fileArray null, so no attachments are sent.
            if (Directory.Exists(_paramsParser.attachmentsPath))
            {
                fileArray = Directory.GetFiles(_paramsParser.attachmentsPath);
            }

            // Personal data comes from the service's init-data. On failure the placeholders stay
            // unfilled and the error is only logged.
            var userDataString = await generalFunctionsObj.readRequest(
                "https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/init-data", null,
                "GET", null, webView2, new[] { "NF_WID: " + nfWid });
            try
            {
                dynamic userData = JsonConvert.DeserializeObject(userDataString);
                var userDataData = userData["userDataFromMLZP"];
                sendData = sendData.Replace("[Imie]", (string)userDataData["firstName"]);
                sendData = sendData.Replace("[DrugieImie]", (string)userDataData["secondName"]);
                sendData = sendData.Replace("[Nazwisko]", (string)userDataData["lastName"]);
                sendData = sendData.Replace("[PESEL]", (string)userDataData["pesel"]);
                sendData = sendData.Replace("[Telefon]", (string)userDataData["phoneNumber"]);
                sendData = sendData.Replace("[Email]", (string)userDataData["email"]);
            }
            catch (Exception e)
            {
                LogWriter.ResultFile("Błąd wczytywania danych. Nie udało się wczytać danych personalnych. Prosimy zgłosić ten błąd w firmie e-file", true);
            }

            // Every file in the folder, of any type, is uploaded. For file n, webRequest for id n
            // gives the URL that HttpUploadFile posts the file to, and two JSON fragments are
            // appended. With two files, attachmentsToScripture becomes "{...id_0...},
            // {...id_1...}". An upload failure is logged and the loop goes on.
            if (fileArray != null)
            {
                var currentAttachmentNumber = 0;
                while (currentAttachmentNumber < fileArray.Length)
                {
                    var uploadedFileUrl = await generalFunctionsObj.webRequest(
                        "https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/attachments/file/ZalacznikiDoPismaPlik_id_" +
                        currentAttachmentNumber, webView2, new[] { "NF_WID: " + nfWid });
                    var filePath = fileArray[currentAttachmentNumber];
                    if (attachmentsToScripture != "")
                    {
                        attachmentsToScripture += ", ";
                        attachments += ", ";
                    }

                    int index = currentAttachmentNumber;
                    FileInfo info = new FileInfo(filePath);
                    long size = info.Length;
                    string name = info.Name;
                    // The same index ties the entry in the letter content to the attachment entry
                    // and to its upload id.
                    attachmentsToScripture += "{\"ZalacznikiDoPismaPlik_id_" + index +
                                               "\":\"" + name +
                                               "\",\"ZalacznikiDoPismaOpis_id_" + index + "\":\"\"}";
                    attachments += "{\"rodzajZalacznika\":\"rodzajZalacznika\",\"format\":\"format\",\"kodowanie\":\"URI\",\"nazwaPliku\":\"" +
                                    name +
                                    "\",\"DaneZalacznika\":\"/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/attachments/file/ZalacznikiDoPismaPlik_id_" +
                                    index +
                                    "\",\"OpisZalacznika\":\"\",\"id\":\"ZalacznikiDoPismaPlik_id_" + index +
                                    "\",\"RozmiarZalacznika\":" + size + "}";
                    if (await generalFunctionsObj.HttpUploadFile(uploadedFileUrl, filePath,
                        "upfile",
                        "application/octet-stream") == false)
                    {
                        LogWriter.ResultFile("Błąd zapisu pliku. Nie udało się zapisać pliku na serwer (" + filePath + "). Prosimy ponowić operację.", true);
                    }

                    ++currentAttachmentNumber;
                }
            }

            // With no files, both placeholders become empty, leaving empty arrays.
            sendData = sendData.Replace("[ZalacznikiDoPisma]", attachmentsToScripture);
            sendData = sendData.Replace("[Zalaczniki]", attachments);
            sendData = sendData.Replace("[TytulPisma]", EscapeJson(_paramsParser.signatureTitle));
            sendData = sendData.Replace("[TrescPisma]", EscapeJson(_paramsParser.signatureDescription));
            sendData = sendData.Replace("[RodzajPisma]", EscapeJson(_paramsParser.signatureKind));
            sendData = sendData.Replace("[NazwaInnegoRodzajuPisma]", EscapeJson(_paramsParser.signatureKindOther));

            // A null response counts as failure; any other response counts as success.
            var formDataSend = await generalFunctionsObj.readRequest(
                "https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/form-data",
                "application/json", "POST", sendData, webView2, new[] { "NF_WID: " + nfWid });
            if (formDataSend == null)
            {
                LogWriter.ResultFile("Błąd zapisu do ePUAP. Nie udało się zapisać pisma w ePUAP. Prosimy ponowić operację.", true);
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Encodes without adding quotes, since each placeholder already sits inside quotes in the
        /// template; null becomes an empty string.
        /// </summary>
        private string EscapeJson(string s)
        {
            if (s != null)
            {
                return HttpUtility.JavaScriptStringEncode(s);
            }
            return "";
        }
        
        /// <summary>
        /// Script results arrive as JSON text: the outer quotes are trimmed and escapes undone, so
        /// "\"a\\nb\"" becomes a, newline, b. The text null, returned for a JavaScript null,
        /// becomes a C# null.
        /// </summary>
        private string Unescape(string s)
        {
            if (s != null)
            {
                s = Regex.Unescape(s.Trim('"'));
                if (s == "null") s = null;
            }
            return s;
        }
        
    }
}
