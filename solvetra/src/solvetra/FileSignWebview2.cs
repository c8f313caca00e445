/*
 * Drives an embedded WebView2 browser through an online document-signing flow and saves the signed
 * file to the path held by the parser. Start clears per-run state, and after setup checkUrl reacts
 * to each completed navigation by matching the current address. On the start page it creates a
 * signing request with initDocumentSigner, uploads the local file with uploadFile and navigates to
 * the returned request URL. On the summary page it waits for the download icon and calls
 * DownloadSignedFile. The upload calls made outside the browser reuse its cookies through
 * getHttpClientHandler, and failures end the run through ThreadAbortFunction.
 */
using solvetra.classes.AppClasses;
using solvetra.ParamsParser;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using solvetra.projects;
using solvetra.WebActivity.LoginService;
using System.Web;
using solvetra.WebActivity.AlertService;
using solvetra.WelteTix;

namespace solvetra
{
    public class FileSignWebview2 : WebviewProgressForm, IProject
    {
        private string SiteUrl = "https://podpis.gov.pl/podpisz-dokument-elektronicznie/";
        /// <summary>
        /// Set once the start page is handled. The summary address also contains SiteUrl, so
        /// without this flag that page would start a second request and upload.
        /// </summary>
        private bool _uploadFileStarted = false;
        private bool _confirmSignFile = false;
        private bool _startSignFile = false;
        /// <summary>
        /// Keeps the summary branch to at most one download per run, even if that page completes
        /// navigation again.
        /// </summary>
        private bool _startDownloadFile = false;
        /// <summary>
        /// Document id sent with the upload and reused in the download URL, so both calls must see
        /// the same value.
        /// </summary>
        private string _idFile = "";
        /// <summary>
        /// Result of initDocumentSigner, null until a request succeeds; its SignRequestId ties the
        /// upload and the download together.
        /// </summary>
        private DocumentSigner _documentSigner;

        public FileSignParser paramsParser;

        /// <summary>
        /// FileSignWebview2
        /// </summary>
        public FileSignWebview2(FileSignParser ParamsParser) : base(80000)
        {
            // The parser supplies filePath, which is both the file uploaded for signing and the
            // destination of the signed result.
            this.paramsParser = ParamsParser;
            this.sourceUrl = SiteUrl;
        }

        void IProject.Start()
        {
            this.Init();
        }

        /// <summary>
        /// Start
        /// </summary>
        public override bool Start()
        {
            SystemVersion.Show();
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Progress(0, "Wczytywanie strony");
            this.Title = "Podpisywanie dokumentu";
            // Clearing the signer and id here means a repeated Start does not reuse an earlier
            // request.
            this._documentSigner = null;
            this._idFile = "";            
            return base.Start();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        protected async override void InitializeComponent()
        {
            base.InitializeComponent();

            await initWebview();
            this.webView2.CoreWebView2.NavigationCompleted += this.checkUrl;
            var login = new StandardLogin(this, paramsParser, null);
            login.HandleLoginSteps();
            this.Title = "Podpisywanie dokumentu";
        }

        /// <summary>
        /// TimerTimeout
        /// </summary>
        private void TimerTimeout(object sender, EventArgs e)
        {
            ThreadAbortFunction("Nie udało się podpisać - zbyt długi czas oczekiwania");
        }

        /// <summary>
        /// checkUrl
        /// </summary>
        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;
            // Only the current address is lowercased, which matches because SiteUrl is already
            // lowercase; IndexOf > -1 accepts SiteUrl anywhere in the address, subpages included.
            if (!_uploadFileStarted && absoluteUri.ToLower().IndexOf(SiteUrl) > -1)
            {
                // Set before the awaits so a navigation completing during the upload cannot enter
                // this branch again.
                _uploadFileStarted = true;
                
                Progress(20, "Załadowanie pliku");
                _documentSigner = await initDocumentSigner();
                // initDocumentSigner has already reported its error through ThreadAbortFunction,
                // so this only stops.
                if (_documentSigner == null)
                {
                    return;
                }
                this._idFile = GenerateRandomId();
                // The upload runs first and the URL is checked afterwards; either a failed upload
                // or an empty URL leads to the error branch.
                if (await uploadFile(this._idFile, _documentSigner.SignRequestId) && !String.IsNullOrEmpty(_documentSigner.SignRequestUrl))
                {
                    webView.Navigate(_documentSigner.SignRequestUrl);
                    ShowBrowser(false);
                }
                else
                {
                    ThreadAbortFunction("Błąd przy załadowaniu pliku");
                    return;
                }                 
            }

            // Ordinal match at index 0, so the address must start with this prefix; the branch
            // returns, so the later checks never run for this page.
            if (absoluteUri.IndexOf("https://podpis.gov.pl/podpisz-dokument-elektronicznie/podsumowanie", StringComparison.Ordinal) == 0 && !_startDownloadFile)
            {
                this._startDownloadFile = true;
                HideBrowser();
                Progress(40, "Oczekiwanie na pobranie pliku");
                // Only the boolean result is used: true means the download icon was found within
                // the given attempts.
                if (await webViewTools.WaitForElement("app-signed-files-summary .wds-icon.wds-icon-outline-symbols-download", 1000, 6))
                {
                    Progress(60, "Rozpoczęcie pobierania pliku");
                    // Fixed one-second pause between finding the icon and requesting the file.
                    await Task.Delay(1000);
                    // The file is fetched over HTTP by request and document id rather than by
                    // clicking the icon.
                    DownloadSignedFile();
                }
                else
                {
                    ThreadAbortFunction("Nie można pobrać podpisanego pliku");
                }                
                return;
            }

            if (absoluteUri.IndexOf("https://podpis.gov.pl/ui/wp/", StringComparison.Ordinal) == 0)
            {
                // If the preview element never appears, nothing is shown and the handler simply
                // ends.
                if (await webViewTools.WaitForElement("app-preview-document-page-v2", 500, 4))
                {
                    Alert2.Show(this.webView2, "Przejrzyj dokument i kliknij Podpisz", "text");
                    ShowBrowser(false);
                }
            }

            // Plain substring match; after a one-second pause the browser is shown so the user can
            // work with that page.
            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/SingleSignOnService") > -1)
            {
                await Task.Delay(1000);
                ShowBrowser(false);
            }
        }

        /// <summary>
        /// getSignedFileUrl
        /// </summary>
        private async Task<string> getSignedFileUrl()
        {
            // Asks for a JSON object and returns its random field, or an empty string when the
            // field is missing, empty or the request throws.
            string url = "https://moj.gov.pl/nforms/rest/signer/file/random";
            try
            {
                GeneralFunctions2 generalFunctions = new GeneralFunctions2();
                string source = await generalFunctions.readRequest(url, "application/json, text/javascript, */*; q=0.01", "GET", null, webView2);
                var getSignedFileUrlResponse = JsonConvert.DeserializeObject<GetSignedFileUrlResponse>(source);
                if (getSignedFileUrlResponse != null && !String.IsNullOrEmpty(getSignedFileUrlResponse.random))
                {
                    return getSignedFileUrlResponse.random;
                }
            } catch (Exception ex)
            {
                logWriter.LogWrite("Nie można pobrać pliku do pobrania. Error: " + ex.Message);
            }
            return "";
        }

        private async Task DownloadSignedFile()
        {
            // Both ids are needed to build the URL; without them the run aborts before any
            // request.
            if (this._documentSigner == null || String.IsNullOrEmpty(this._documentSigner.SignRequestId) || String.IsNullOrEmpty(this._idFile))
            {
                ThreadAbortFunction("Nie mozna pobrac podpisanego pliku: brak signRequestId lub documentId.");
                return;
            }

            // Built from SignRequestId and _idFile, the same pair given to uploadFile as requestId
            // and documentId.
            var url = "https://podpis.gov.pl/api/b4ds/document-signer/signed-document/" + this._documentSigner.SignRequestId + "/signed-document/" + this._idFile;

            try
            {
                // This client has no cookie handler, so the request carries no browser cookies.
                using (var client = new HttpClient())
                {
                    using (var response = await client.GetAsync(url))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            ThreadAbortFunction($"Nie udalo sie pobrac podpisanego pliku. HTTP status: {(int)response.StatusCode}");
                            return;
                        }
                        var directory = Path.GetDirectoryName(paramsParser.filePath);
                        // An empty directory means filePath is a bare file name, so nothing is
                        // created and the write goes to the current directory.
                        if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
                        // WriteAllBytes overwrites an existing file, so the signed bytes replace
                        // the file that uploadFile read from this same path.
                        File.WriteAllBytes(paramsParser.filePath, fileBytes);
                        logWriter.LogWrite("Signed file saved to: " + paramsParser.filePath);
                        // The OK result is written before the application exits, which ends the
                        // run on success.
                        LogWriter.ResultFile("OK", false, 1);
                        Application.Exit();
                        return;
                    }
                }
            } catch (Exception ex)
            {
                ThreadAbortFunction("Nie udalo sie pobrac podpisanego pliku. Error: " + ex.Message);
            }
        }

        private async Task<HttpClientHandler> getHttpClientHandler()
        {
            // Get Webview cookies
            List<CoreWebView2Cookie> cookies = await webView.CookieManager.GetCookiesAsync(webView.Source);
            // Add cookies to HttpClient
            var handler = new HttpClientHandler();
            // Only the name and value of each cookie are copied; path, expiry and flags are not,
            // so the container applies its own defaults.
            foreach (var cookie in cookies)
            {
                // Https request fail if domain starts with . e.g. .podpis.gov.pl must be podpis.gov.pl
                var domain = cookie.Domain;
                if (domain.StartsWith("."))
                {
                    domain = domain.TrimStart('.');
                }
                // Each cookie is registered for the https scheme of its domain only.
                handler.CookieContainer.Add(new System.Uri($"https://{domain}"), new Cookie(cookie.Name, cookie.Value));
            }
            return handler;
        }


        private async Task<DocumentSigner> initDocumentSigner()
        {
            // Fixed one-second pause before creating the request.
            await Task.Delay(1000);
            try
            {
                var handler = await getHttpClientHandler();
                var url = new Uri("https://podpis.gov.pl/api/b4ds/document-signer/", UriKind.Absolute);

                // An empty POST whose JSON response is read into DocumentSigner.
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                using (var client = new HttpClient(handler))
                {
                    HttpResponseMessage response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        ThreadAbortFunction($"Nie udało się załadować pliku. HTTP status: {(int)response.StatusCode}");
                        return null;
                    }

                    var responseObject = JsonConvert.DeserializeObject<DocumentSigner>(await response.Content.ReadAsStringAsync());
                    // Both SignRequestId and SignRequestUrl must be non-empty; otherwise the run
                    // aborts and execution falls through to return null. A body of null makes
                    // responseObject null, which throws and is handled by the catch.
                    if (String.IsNullOrEmpty(responseObject.SignRequestId) || String.IsNullOrEmpty(responseObject.SignRequestUrl))
                    {
                        ThreadAbortFunction("Nie udało się załadować pliku, plik jest niepoprawny.");
                    }
                    else
                    {
                        return responseObject;
                    }

                }
            }
            catch (Exception ex)
            {
                ThreadAbortFunction("Nie udało się załadować pliku. Error: " + ex.Message);
            }
            return null;
        }

        private async Task<bool> uploadFile(string documentId, string requestId)
        {
            await Task.Delay(1000);
            try
            {
                var handler = await getHttpClientHandler();
                var url = new Uri("https://podpis.gov.pl/api/b4ds/document-signer/add-document");
                var request = new HttpRequestMessage(HttpMethod.Post, url);

                var content = new MultipartFormDataContent();
                // The whole file is read into memory and labelled text/xml whatever its extension.
                var fileContent = new ByteArrayContent(File.ReadAllBytes(paramsParser.filePath));
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                // The file part and the fileName field both carry just the file name, without its
                // directory.
                content.Add(fileContent, "file", Path.GetFileName(paramsParser.filePath));
                content.Add(new StringContent(Path.GetFileName(paramsParser.filePath)), "fileName");
                content.Add(new StringContent(documentId), "documentId");
                content.Add(new StringContent(requestId), "requestId");
                request.Content = content;
                using (var client = new HttpClient(handler))
                {
                    HttpResponseMessage response = await client.SendAsync(request);
                    // Only status 200 counts as success; any other code, including other 2xx
                    // codes, aborts the run.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        ThreadAbortFunction("Nie udało się załadować pliku, plik jest niepoprawny.");
                    }
                }   
            } catch (Exception ex)
            {
                ThreadAbortFunction("Nie udało się załadować pliku. Error: " + ex.Message);
            }
            return false;
        }

        private string GenerateRandomId()
        {
            // The current Unix time in milliseconds is the upper bound for the id.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Random random = new Random();
            // NextDouble is in [0, 1), so the result ranges from 0 to timestamp − 1; for example
            // 0.25 × 1000000000000 gives 250000000000.
            long result = (long)Math.Floor(random.NextDouble() * timestamp);
            // Formatted as plain decimal digits with no padding, so ids vary in length.
            return String.Format("{0}", result);
        }
    }

    /// <summary>
    /// Shape of the JSON returned by the request-creation call; Newtonsoft matches its property
    /// names without regard to case by default.
    /// </summary>
    class DocumentSigner
    {
        public string SignRequestId { get; set; }
        public string SignRequestUrl { get; set; }
        /// <summary>
        /// Deserialized with the other fields but not read by the code above.
        /// </summary>
        public DateTime SignRequestExpirationTimestamp { get; set; }
    }
}
