/*
 * Drives the ZUS web portal inside an embedded WebView2 browser to import a KEDU file into
 * e-Płatnik, partly by clicking page elements through injected scripts and partly by posting to
 * the portal's endpoints directly. Every completed navigation re-enters checkUrl, which moves the
 * browser from the general portal pages to the e-Płatnik area, sets the company context from the
 * NIP in the file, walks the import wizard and then runs the HTTP calls in a fixed order: read
 * session data, check import options, upload, save, list documents. The direct calls reuse the
 * browser's cookies plus the session-verify value and user agent read in getAuthData, so they must
 * come after it. The small classes at the end are shapes for the JSON those endpoints return.
 */
using solvetra.classes.AppClasses;
using solvetra.classes.Models;
using solvetra.projects;
using solvetra.WebActivity.LoginService;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace solvetra
{
    //e-Płatnik
    public class EPlatnikWebview : WebviewProgressForm, IProject
    {
        /// <summary>
        /// Start page loaded first; checkUrl also treats this address as a signal to move on to
        /// e-Płatnik.
        /// </summary>
        private string SiteUrl = "https://www.zus.pl/portal/obszar-ogolny.npi";
        /// <summary>
        /// Target of the redirect in checkUrl; because checkUrl matches on this whole string,
        /// including the fragment, the wizard only starts when the loaded address contains it.
        /// </summary>
        private string SiteUrlPlatnik = "https://www.zus.pl/portal/eplMain.npi#EPL0017";

        public ParamsParser.EZusParser paramsParser;

        /// <summary>
        /// True only when both the ePUAP login and the ePUAP password were supplied with non-empty
        /// values.
        /// </summary>
        private bool _mObywatelAuth;

        /// <summary>
        /// Read from the page's uploader form in getAuthData and sent as the uploader identifier in
        /// the upload and save requests.
        /// </summary>
        private string _uploaderId;
        /// <summary>
        /// Value of the page's X-Session-Verify meta tag, echoed as a request header by
        /// zusSendPostData.
        /// </summary>
        private string _sessionVerify;
        private string _userAgent;
        /// <summary>
        /// Set once the wizard sequence in checkUrl begins, so later navigation events neither
        /// redirect again nor restart the import.
        /// </summary>
        private bool _startUploadFile = false;
        private bool _startLogin = false;
        private bool _redirectToMobywatel = false;
        /// <summary>
        /// Document type codes that block the automatic preselection of a single imported document.
        /// </summary>
        private string[] _omitDocuments = { "ZUA", "ZIPA" };

        /// <summary>
        /// Stores the parsed parameters and points the form at the general portal page before
        /// anything loads.
        /// </summary>
        public EPlatnikWebview(ParamsParser.EZusParser ParamsParser) : base(80000)
        {
            paramsParser = ParamsParser;
            _mObywatelAuth = !string.IsNullOrEmpty(paramsParser.epuapLogin) && !string.IsNullOrEmpty(paramsParser.epuapPass);
            sourceUrl = SiteUrl;
        }

        void IProject.Start()
        {
            // Explicit interface entry point; it hands over to Init rather than to the public
            // Start override.
            Init();
        }

        public override bool Start()
        {
            // Shows version information, centres the window and reports zero progress before the
            // base class starts loading.
            SystemVersion.Show();
            StartPosition = FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");
            return base.Start();
        }

        /// <summary>
        /// Runs as async void, so callers do not wait for it; checkUrl is attached only after
        /// initWebview has been awaited, because CoreWebView2 is not available before then, and the
        /// login steps start after that so their navigations reach the handler.
        /// </summary>
        protected async override void InitializeComponent()
        {
            base.InitializeComponent();
            await initWebview();

            webView2.CoreWebView2.NavigationCompleted += checkUrl;

            StandardLogin login = new StandardLogin(this, paramsParser);
            login.HandleLoginSteps();

            Title = "e-Płatnik";
        }
        /// <summary>
        /// Polls the page until both the session-verify meta value and the uploader id are present,
        /// waiting 500 ms before each attempt; because tryCount is raised before the check against
        /// 5, the loop allows six attempts, about three seconds in total.
        /// </summary>
        private async Task<bool> getAuthData()
        {
            _userAgent = webView.Settings.UserAgent;

            int tryCount = 0;
            int tryLimit = 5;
            bool success = false;
            do
            {
                await Task.Delay(500);
                tryCount++;

                // The script result comes back JSON-encoded, so it is unescaped before use; the
                // check below rejects both an empty result and the literal text "null".
                string resSessionVerify = await webView.ExecuteScriptAsync("document.querySelector('meta[http-equiv=\"X-Session-Verify\"]').content");
                _sessionVerify = webViewTools.Unescape(resSessionVerify);

                string resUploaderId = await webView.ExecuteScriptAsync("document.querySelector('#uploaderPlikow [name=\"uploaderId\"]').value");
                _uploaderId = webViewTools.Unescape(resUploaderId);

                if (!string.IsNullOrEmpty(_sessionVerify) && _sessionVerify != "null"
                    && !string.IsNullOrEmpty(_uploaderId) && _uploaderId != "null")
                    success = true;
            } while (success == false && tryCount <= tryLimit);

            return success;
        }

        /// <summary>
        /// Handles every completed navigation; the first block only redirects, while the second
        /// performs the whole import and runs at most once because of _startUploadFile.
        /// </summary>
        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;
            //w przypadku powodzenia logowania
            if (e.IsSuccess)
            {
                // Login, context-selection, general and insured-person pages all count as a
                // successful login and lead to the e-Płatnik area, with the browser hidden and a 2
                // s pause first.
                if (absoluteUri.IndexOf("https://www.zus.pl/ezus/wybor-kontekstu") > -1 ||
                    absoluteUri.IndexOf("https://www.zus.pl/ezus/login-gov") > -1 ||
                    absoluteUri.IndexOf("https://www.zus.pl/portal/obszar-ogolny.npi") > -1 ||
                    absoluteUri.IndexOf("https://www.zus.pl/portal/obszar-ubezpieczonego.npi") > -1)
                    if (!_startUploadFile)
                    {
                        HideBrowser();
                        await Task.Delay(2000);
                        Progress(20, "Przejście do obszaru e-Płatnika");
                        webView.Navigate(SiteUrlPlatnik);
                    }
            }

            // Unlike the redirect above, this branch does not depend on e.IsSuccess.
            if (absoluteUri.IndexOf(SiteUrlPlatnik) > -1 && !_startUploadFile)
            {
                // Stops here when no company matching the file's NIP could be selected; a message
                // has already been shown by _loadNIPContext.
                if (!await _loadNIPContext()) return;

                Progress(40, "Przejście do formularza");
                _startUploadFile = true;

                //Przejdź do sekcji import plików KEDU
                if (!await webViewTools.WaitForText("Witamy w kreatorze importu dokumentów z KEDU", 500, 20))
                {
                    ThreadAbortFunction("Nie można przejść do formularza. Sprawdź, czy posiadasz na swoim koncie w PUE ZUS właściwą rolę", false);
                }
                // The same "dalej" button advances each wizard step, so every click is preceded by
                // waiting for the text of the step it leaves, polled every 500 ms up to 20 times.
                await webView.ExecuteScriptAsync("document.querySelector('span[widgetid=\"Import dokumentów z KEDU_dalej\"] > span').click()");

                if (!await webViewTools.WaitForText("Wybór dokumentów", 500, 20))
                {
                    ThreadAbortFunction("Nie można przejść do formularza, krok 2", false);
                }
                await webView.ExecuteScriptAsync("document.querySelector('span[widgetid=\"Import dokumentów z KEDU_dalej\"] > span').click()");

                if (!await webViewTools.WaitForText("Lista dokumentów synchronizujących kartoteki z plikiem KEDU", 500, 20))
                {
                    ThreadAbortFunction("Nie można przejść do formularza, krok 3", false);
                }

                //Pobierz dane autoryzujące
                Progress(50, "Pobieranie danych autoryzujących");
                if (!await getAuthData())
                {
                    ThreadAbortFunction("Nie można pobrać danych sesji", false);
                }

                //ImportKedu_wyborDanych
                Progress(60, "Import KEDU- pobieranie danych");
                if (!await ImportKedu_wyborDanych())
                {
                    ThreadAbortFunction("Nie można importować plików KEDU", false);
                }

                //uploadFile
                Progress(70, "Przesyłanie pliku");
                if (!await uploadFile())
                {
                    ThreadAbortFunction("Nie można wysłać pliku", false);
                }

                //eplZapiszDokument
                Progress(80, "Zapisywanie pliku");
                // Saving counts as successful only when ok equals "ok" and result is not "blad"; a
                // null response fails too, and any description the server sent in blad.opis is
                // appended to the message.
                responseZapiszDokument responseZapiszDokument = await eplZapiszDokument();
                if (responseZapiszDokument == null || responseZapiszDokument.ok != "ok" || responseZapiszDokument.result == "blad")
                {
                    string message = "Nie można zapisać pliku. ";
                    if (responseZapiszDokument != null && responseZapiszDokument.blad != null && !string.IsNullOrEmpty(responseZapiszDokument.blad.opis)) message += responseZapiszDokument.blad.opis;
                    ThreadAbortFunction(message, false);
                }

                //importDokumentowGrid
                Progress(90, "Importowanie listy dokumentów");
                importDokumentowResponse importDokumentowList = await importDokumentowGrid();
                if (importDokumentowList == null || importDokumentowList.items == null)
                {
                    ThreadAbortFunction("Nie można zaimportować listy dokumentów.", false);
                }
                else
                {
                    //jeśli jest jeden dokument
                    if (importDokumentowList.items.Count == 1 && !_omitDocuments.Contains(importDokumentowList.items.First().typDokumentu_kod))
                    {
                        importDokumentowItem importDokumentowItem = importDokumentowList.items.First();
                        await webView.ExecuteScriptAsync($"document.querySelector('form[action=\"/portal/eplatnik/kreatory/import/ImportKedu_zapisz.npi\"] input[name=\"wybraneDokumenty\"]').value = {importDokumentowItem.id}");
                    }

                    await webView.ExecuteScriptAsync("document.querySelector('span[widgetid=\"Import dokumentów z KEDU_dalej\"] > span').click()");
                    Progress(100, "Zaimportowano plik");
                    logWriter.LogWrite("Zakończono importowanie pliku");
                    ShowBrowser(false);
                    //Pokaż informację o poprawności
                    WebActivity.AlertService.Alert2.Show(webView2, "Wybierz formularz i następnie kliknij Edytuj lub Wyślij");
                    // Marks the run as finished once the user has been told to pick a form and
                    // edit or send it.
                    isEnd = true;
                }
            }
        }

        /// <summary>
        /// Returns false only when a search by NIP does not yield exactly one company; if the NIP
        /// already appears on the page, is not ten digits, or the file cannot be read (the catch
        /// swallows every exception), it returns true and the current context stays.
        /// </summary>
        private async Task<bool> _loadNIPContext()
        /*
        - jeśli lista firm jest pusta = wyświetl okno z informacją, że nie ma żadnej firmy dostępnej
        - jeśli plik KEDU ma firmę na liście, to kliknij na nią
        - jeśli nie ma aktualnych firm na liście, to przejdź do okna wyszukiwania firmy, wyszukaj firmę po NIP z pliku KEDU i kliknij wyszukaj, wpisz NIP w pole "Identyfikator firm"
        - włącz firmę znalezioną w pole "Wybierz z poniższej listy"
         */
        {
            try
            {
                XDocument xmlParams = XDocument.Load(paramsParser.filePath);
                bool zusosw = xmlParams.Root.Elements().Any(x => x.Name.LocalName == "ZUSOSW");
                var platnikElements = xmlParams.Descendants().Where(x => x.Name.LocalName == "p1" && x.Parent.Name.LocalName == (zusosw ? "I" : "II"));
                string xmlNIP = platnikElements.FirstOrDefault()?.Value; //pobierz NIP bez interpretacji klasy
                await Task.Delay(500);
                // The NIP is embedded through JSON serialisation so it becomes a quoted, escaped
                // JavaScript string; the script returns "true" when any span on the page contains
                // it.
                string isNip = await webView.ExecuteScriptAsync("Array.from(document.querySelectorAll('span')).some(span => span.textContent.includes(" + JsonConvert.SerializeObject(xmlNIP) + "));");

                if (isNip != "true" && xmlNIP != null && xmlNIP.Length == 10 && xmlNIP.All(char.IsDigit))
                {
                    await webView.ExecuteScriptAsync("document.querySelector('#zusnpi_layout_pagetitle_ChangeContextPane_0 a').click()"); //zmień kontekst
                    await Task.Delay(500);
                    await webViewTools.SetValueElementById("dijit_form_TextBox_2", xmlNIP); //wsaw nip firmy do pola
                    await Task.Delay(500);
                    await webView.ExecuteScriptAsync("document.querySelector('#dijit_form_Button_4_label').click()"); //znajdź firmę po nip
                    await Task.Delay(500);
                    // Exactly one row in the result grid means the company was found; it is
                    // clicked, confirmed, and the e-Płatnik page is reloaded.
                    if (await webView.ExecuteScriptAsync(@"document.querySelectorAll('#dojox_grid__View_0 > div > div > div > div').length") == "1")
                    {
                        await webView.ExecuteScriptAsync(@"document.querySelector('#dojox_grid__View_0 > div > div > div > div > table > tbody > tr').click()"); //znaleziono firmę - kliknij daną firmę w 'Wybierz z poniższej listy:' i potwierdź 
                        await Task.Delay(500);
                        await webView.ExecuteScriptAsync("document.querySelector('#dijit_form_Button_6_label').click()");
                        webView.Navigate(SiteUrlPlatnik);
                    }
                    else
                    {
                        ShowBrowser(false);
                        WebActivity.MessageBox.Show("W e-Płatniku nie ma firmy z NIP: " + xmlNIP + ". Wybierz odpowiednią firmę.", title: "Informacja");
                        return false;
                    }
                }
            }
            catch
            {
                //brak xml'a
            }

            return true;
        }

        private async Task<importDokumentowResponse> importDokumentowGrid()
        {
            // Asks for the imported document list starting at row 0, 25 rows at a time.
            string url = "https://www.zus.pl/portal/eplatnik/kreatory/import/importDokumentowGrid.npi";

            MultipartFormDataContent formData = new MultipartFormDataContent();
            formData.Add(new StringContent("0"), "start");
            formData.Add(new StringContent("25"), "count");

            try
            {
                var response = await zusSendPostData(url, formData);

                // As in the other endpoint calls, a reply is accepted only when it succeeded and
                // its reported request address equals the posted URL; otherwise null is returned.
                if (response.isSuccess && response.requestUri.Equals(url))
                {
                    return JsonConvert.DeserializeObject<importDokumentowResponse>(response.stringContent);
                }
            }
            catch (Exception e)
            {
                ThreadAbortFunction($"Nie udało się zapisać pliku. Error: {e.Message}", false);
            }

            return null;
        }

        /// <summary>
        /// Asks the server to save the document previously uploaded under the same uploader id.
        /// </summary>
        private async Task<responseZapiszDokument> eplZapiszDokument()
        {
            string url = "https://www.zus.pl/portal/eplatnik/kreatory/import/eplZapiszDokument.npi";

            MultipartFormDataContent formData = new MultipartFormDataContent();
            formData.Add(new StringContent(_uploaderId), "idUploadera");

            try
            {
                var response = await zusSendPostData(url, formData);

                if (response.isSuccess && response.requestUri.Equals(url))
                {
                    return JsonConvert.DeserializeObject<responseZapiszDokument>(response.stringContent);
                }
            }
            catch (Exception e)
            {
                ThreadAbortFunction($"Nie udało się zapisać pliku. Error: {e.Message}", false);
            }

            return null;
        }

        private async Task<bool> uploadFile()
        {
            bool success = false;
            string url = "https://www.zus.pl/portal/fileUpload.npi";

            try
            {
                var formData = new MultipartFormDataContent();
                // Sends the raw file bytes with a content type guessed from the file name and the
                // same uploader id read from the page.
                var uploadedFile = new ByteArrayContent(System.IO.File.ReadAllBytes(paramsParser.filePath));
                string mimeType = MimeMapping.GetMimeMapping(System.IO.Path.GetFileName(paramsParser.filePath));
                uploadedFile.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(mimeType);
                formData.Add(uploadedFile, "uploadedFile", System.IO.Path.GetFileName(paramsParser.filePath));
                formData.Add(new StringContent(_uploaderId), "uploaderId");

                var response = await zusSendPostData(url, formData);

                // Success depends only on the status and address checks; the reply body is not
                // examined.
                success = response.isSuccess && response.requestUri.Equals(url);
            }
            catch (Exception e)
            {
                ThreadAbortFunction($"Nie udało się załadować pliku. Error: {e.Message}", false);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Posts without a form body and returns the dokumentyRozliczeniowe flag of the reply, so a
        /// successful call can still yield false when that option is off.
        /// </summary>
        private async Task<bool> ImportKedu_wyborDanych()
        {

            string url = "https://www.zus.pl/portal/eplatnik/kreatory/import/ImportKedu_wyborDanych.npi";

            try
            {
                var response = await zusSendPostData(url);

                if (response.isSuccess && response.requestUri.Equals(url))
                {
                    var parsedData = JsonConvert.DeserializeObject<responseImportKeduWyborDanych>(response.stringContent);
                    return parsedData.daneImportu.dokumentyRozliczeniowe;
                }
            }
            catch (Exception e)
            {
                ThreadAbortFunction($"Nie udało się wyczyścić listy. Error: {e.Message}", false);
            }

            return false;
        }

        /// <summary>
        /// Copies the browser's cookies for the current page into a new handler, so direct requests
        /// run inside the logged-in session; each cookie is filed under the portal host plus its
        /// own path, carrying only name and value, and gzip and deflate replies are unpacked
        /// automatically.
        /// </summary>
        private async Task<HttpClientHandler> getHttpClientHandler()
        {
            var cookies = await webView.CookieManager.GetCookiesAsync(webView.Source);

            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };

            foreach (var cookie in cookies)
            {
                handler.CookieContainer.Add(new Uri("https://www.zus.pl" + cookie.Path), new System.Net.Cookie(cookie.Name, cookie.Value));
            }

            return handler;
        }

        /// <summary>
        /// Every direct call goes through here; the header values come from getAuthData and are
        /// empty until it has run, and formData may be null for bodiless posts.
        /// </summary>
        public async Task<ResponseData> zusSendPostData(string url, MultipartFormDataContent formData = null)
        {
            HttpClientHandler handler = await getHttpClientHandler();

            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("X-Session-Verify", _sessionVerify),
                new KeyValuePair<string, string>("User-Agent", _userAgent)
            };

            return await generalFunctions2.sendFormData(url, handler, headers, formData);
        }
    }

    /// <summary>
    /// Reply of ImportKedu_wyborDanych; only the dokumentyRozliczeniowe flag of daneImportu is used
    /// by the import.
    /// </summary>
    public class responseImportKeduWyborDanych
    {
        public bool OK { get; set; }
        public DaneImportu daneImportu { get; set; }
    }

    public class DaneImportu
    {
        public bool dokumentyRozliczeniowe { get; set; }
        public bool ubezpieczeni { get; set; }
        public bool dokumentyZgloszeniowe { get; set; }
    }

    /// <summary>
    /// Reply of the save endpoint; ok must equal "ok" and result must not be "blad" for checkUrl to
    /// continue.
    /// </summary>
    public class responseZapiszDokument
    {
        public string nazwa { get; set; }
        public string ok { get; set; }
        public string result { get; set; }
        /// <summary>
        /// Holds the server's error details; only opis is shown to the user.
        /// </summary>
        public bladZapiszDokument blad { get; set; }
    }

    public class bladZapiszDokument
    {
        public int id { get; set; }
        public string tytul { get; set; }
        public string opis { get; set; }
    }

    /// <summary>
    /// One page of the imported document list; only items is read.
    /// </summary>
    public class importDokumentowResponse
    {
        public List<importDokumentowItem> items { get; set; }
        public int numRows { get; set; }
        public string identifier { get; set; }
    }

    public class importDokumentowItem
    {
        /// <summary>
        /// Written into the wybraneDokumenty form field when a single document is preselected.
        /// </summary>
        public int id { get; set; }
        public string pesel { get; set; }
        public string imie { get; set; }
        public string identyfikator_asZSWA { get; set; }
        public string statusDokumentu_nazwa { get; set; }
        public string nazwa { get; set; }
        /// <summary>
        /// Compared with the ZUA and ZIPA codes before preselection.
        /// </summary>
        public string typDokumentu_kod { get; set; }
        public string nazwisko { get; set; }
        public string statusWeryfikacjiDokumentu_nazwa { get; set; }
    }
}
