/*
 * Signs a local file with the government trusted-profile signer in an embedded WebView2 and saves
 * the signed result to the path the file was read from. When the signer page first loads, checkUrl
 * uploads and validates the file over plain HTTP using cookies copied from the browser, then opens
 * the signing page. The user reviews and signs there, with the browser shown at the preview and
 * login steps. On the download page, the handler asks the service for the signed file's address
 * and navigates to it. CoreWebView2_DownloadStarting then takes over the download, writes the
 * result file and exits on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using solvetra.classes.AppClasses;
using solvetra.projects;
using System.Net.Http;
using System.Net.Http.Headers;
using solvetra.ParamsParser;
using System.Windows.Forms;
using solvetra.classes.Models;
using solvetra.WelteTix;
using solvetra.WebActivity;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;


namespace solvetra
{

    public class FileSignWebview : WebviewProgressForm, IProject
    {
        public FileSignParser paramsParser;
        /// <summary>
        /// _uploadFileStarted and _startDownloadFile are set once and never cleared, so the upload
        /// and download stages each run at most once.
        /// </summary>
        private bool _uploadFileStarted;
        private bool _confirmSignFile;
        private bool _startSignFile;
        private bool _startDownloadFile;
        string SiteUrl = "https://moj.gov.pl/praca-i-biznes/podpisz-dokument-elektronicznie-wykorzystaj-podpis-zaufany/usluga-online/signer/upload?xFormsAppName=SIGNER&xFormsOrigin=EXTERNAL";
        string SignDocumentUrl = "https://moj.gov.pl/nforms/signer/signDocument";
        string ValidateDocumentUrl = "https://moj.gov.pl/nforms/rest/signer/file/validateDocument";


        public FileSignWebview(FileSignParser ParamsParser) : base(80000) {
            this.paramsParser = ParamsParser;
            this.sourceUrl = SiteUrl;
        }

        void IProject.Start()
        {
            Init();
        }

        /// <summary>
        /// Shows the version, centres the form, sets progress to 0 and sets the title before the
        /// base start loads sourceUrl.
        /// </summary>
        public override bool Start()
        {
            SystemVersion.Show();
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Progress(0,  "Wczytywanie strony");
            Title = "Podpisywanie dokumentu";
            return base.Start();
        }

        /// <summary>
        /// checkUrl and the download handler are attached once the WebView2 core exists and before
        /// the login steps start.
        /// </summary>
        protected override async void InitializeComponent() {
            base.InitializeComponent();
            await initWebview();
            webView2.CoreWebView2.NavigationCompleted += checkUrl;
            webView.DownloadStarting += CoreWebView2_DownloadStarting;
            var loginService = new WebActivity.LoginService.StandardLogin(this, paramsParser);
            loginService.HandleLoginSteps();
            
            Title = "Podpisywanie dokumentu";
        }

        /// <summary>
        /// Takes over the download that navigating to the signed file's address starts, and ends
        /// the app according to how that download finishes.
        /// </summary>
        private async void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            Progress(80, "Pobieranie podpisanego pliku");
            // Handled suppresses WebView2's default download UI, and ResultFilePath sends the
            // signed file to the same path the source file was read from.
            e.Handled = true;
            e.ResultFilePath = paramsParser.filePath;
            logWriter.LogWrite($"Download starting, saving to: {paramsParser.filePath}");
            var download = e.DownloadOperation;
            var timeoutCts = new System.Threading.CancellationTokenSource();
            // One ten-second limit covers the whole download, counted from its start; only the
            // Interrupted or Completed state cancels it, so an in-progress download that lasts
            // longer is still aborted.
            var timeoutTask = System.Threading.Tasks.Task.Delay(10000, timeoutCts.Token);
            download.StateChanged += (sender2, args2) =>
            {
                var state = download.State;
                logWriter.LogWrite($"Download state changed: {state}");
                switch (state)
                {
                    case CoreWebView2DownloadState.Interrupted:
                        // Download failed; log the error and close the app
                        timeoutCts.Cancel();
                        LogWriter.ResultFile($"Download failed: Interrupted: {download.InterruptReason}");
                        logWriter.LogWrite($"Download failed: Interrupted: {download.InterruptReason}");
                        ThreadAbortFunction("Pobieranie pliku nie powiodło się: " + download.InterruptReason.ToString(), false);

                        break;
                    case CoreWebView2DownloadState.Completed:
                        // Download succeeded; close the app gracefully
                        timeoutCts.Cancel();
                        LogWriter.ResultFile("OK");
                        logWriter.LogWrite("END - Scraping finished without errors");
                        // Completed writes OK to the result file and exits the whole application.
                        Application.Exit();
                        break;
                }
            };
            
            // Runs after the delay either elapses or is cancelled; only an uncancelled delay
            // aborts with the timeout message.
            timeoutTask.ContinueWith(t =>
            {
                if (!t.IsCanceled)  
                {
           
                    this.ThreadAbortFunction("Pobieranie pliku nie powiodło się - przekroczono czas oczekiwania", false);
                   
                }
            });
        }

        /// <summary>
        /// Aborts with a signing-timeout message; its signature fits a timer tick handler.
        /// </summary>
        private void TimerTimeout(object sender, EventArgs e)
        {
            ThreadAbortFunction("Nie udało się podpisać - zbyt długi czas oczekiwania", false);
        }

        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;
            
            // The address is lower-cased before matching, so any casing of the signer service path
            // matches; && runs validateFile only after a successful upload.
            if (!_uploadFileStarted && absoluteUri.ToLower().IndexOf("https://moj.gov.pl/praca-i-biznes/podpisz-dokument-elektronicznie-wykorzystaj-podpis-zaufany/usluga-online/") > -1)
            {
                _uploadFileStarted = true;
                Progress(20, "Załadowanie pliku");
                bool fileUploaded = await uploadFile() && await validateFile();
                if (fileUploaded)
                {
                    // Opening signDocument moves the flow on to the signing service.
                    webView.Navigate(SignDocumentUrl); 
                }
                else
                {
                    ThreadAbortFunction("Błąd przy załadowaniu pliku", false);
                    return;
                }
            }
            
            // Position 0 with ordinal comparison means the address must begin with this prefix;
            // once the preview component is found, the user is asked to review and click Podpisz,
            // and the browser is shown.
            if (absoluteUri.IndexOf("https://podpis.gov.pl/ui/wp/", StringComparison.Ordinal) == 0)
            {
                if (await webViewTools.WaitForElement("app-preview-document-page-v2", 500, 4))
                {
                    WebActivity.AlertService.Alert2.Show(webView2, "Przejrzyj dokument i kliknij Podpisz","text");
                    ShowBrowser(false);
                }
            }
            
            // Trusted-profile login page: shown after a one-second wait so the user can log in.
            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/SingleSignOnService") > -1)
            {
                await Task.Delay(1000);
                ShowBrowser(false);
            }
            
            // Download page, first visit only: the browser stays hidden while the signed file's
            // address is fetched, and navigating to it triggers DownloadStarting.
            if (!_startDownloadFile && absoluteUri.ToLower().IndexOf("https://moj.gov.pl/uslugi/signer/download") > -1)
            {
                _startDownloadFile = true;
                HideBrowser();
                Progress(60, "Generowanie pliku");
                string fileUrl = await getSignedFileUrl();
                logWriter.LogWrite("Signed file URL: "+fileUrl);
                if (!string.IsNullOrEmpty(fileUrl))
                {
                   webView.Navigate(fileUrl);
                }
                else
                {
                    ThreadAbortFunction("Nie można pobrać adresu podpisanego pliku", false);
                }
            }
            
        }

        /// <summary>
        /// GETs the random endpoint through GeneralFunctions2 with webView2 passed along and
        /// returns the random field as the file's address; any error or empty field yields an empty
        /// string, which checkUrl treats as failure.
        /// </summary>
        private async Task<string> getSignedFileUrl()
        {
            string url = "https://moj.gov.pl/nforms/rest/signer/file/random";
            try
            {
                GeneralFunctions2 helper = new GeneralFunctions2();
                string response = await helper.readRequest(url, "application/json, text/javascript, */*; q=0.01", "GET", null, webView2);
                GetSignedFileUrlResponse json = JsonConvert.DeserializeObject<GetSignedFileUrlResponse>(response);
                if (json != null && !string.IsNullOrEmpty(json.random))
                {
                    return json.random;
                }
            }
            catch (Exception e)
            {
                logWriter.LogWrite("Nie można pobrać pliku do pobrania. Error: "+e.Message);
            }
            
            return "";
        }
        
        private async Task<HttpClientHandler> getHttpClientHandler()
        {
            List<CoreWebView2Cookie> cookies = await webView.CookieManager.GetCookiesAsync(webView.Source);
            
            HttpClientHandler handler = new HttpClientHandler();

            foreach (var cookie in cookies)
            {
                string domain = cookie.Domain;
                if (domain.StartsWith("."))
                {
                    domain = domain.TrimStart('.');
                }
                handler.CookieContainer.Add(new Uri("https://"+domain), new Cookie(cookie.Name, cookie.Value));
            }

            return handler;
        }
        
        /// <summary>
        /// Asks the service to validate the uploaded document; 200 or 204 counts as valid, while
        /// any other status or an exception gives false, and an exception is also logged.
        /// </summary>
        private async Task<bool> validateFile()
        {
            try
            {
                HttpClientHandler handler = await getHttpClientHandler();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ValidateDocumentUrl);
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage response = await client.SendAsync(request);
                    return response.StatusCode == HttpStatusCode.NoContent ||
                           response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {    
                logWriter.LogWrite("Nie można zwalidować pliku. Error: "+e.Message);
            }

            return false;
        }
        
        /// <summary>
        /// Waits one second, then posts the file bytes in the file field with cookies copied from
        /// the browser. A non-success status aborts with its numeric code; otherwise the JSON must
        /// carry status OK, and a null or different status aborts as an invalid file.
        /// </summary>
        private async Task<bool> uploadFile()
        {
            await Task.Delay(1000);
            string UploadUrl =
                "https://moj.gov.pl/nforms/rest/signer/file";
            try
            {
                HttpClientHandler handler = await getHttpClientHandler();
                
                var request = new HttpRequestMessage(HttpMethod.Post, new Uri(UploadUrl, UriKind.Absolute));
                var formData = new MultipartFormDataContent();
                
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(paramsParser.filePath));
                formData.Add(fileContent, "file", System.IO.Path.GetFileName(paramsParser.filePath));
                
                request.Content = formData;
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        ThreadAbortFunction($"Nie udało się załadować pliku. HTTP status: {(int)response.StatusCode}", false);
                        return false;
                    }

                    var responseContent = await response.Content.ReadAsStringAsync();
                    UploadFileResponse jsonData = JsonConvert.DeserializeObject<UploadFileResponse>(responseContent);
                    if (jsonData?.status == "OK")
                    {
                        return true;
                    }
                    else
                    {
                        ThreadAbortFunction("Nie udało się załadować pliku, plik jest niepoprawny.", false);
                    }

                }
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się załadować pliku. Error: "+e.Message, false);
            }
            return false;
        }
        
        
        /// <summary>
        /// Evaluates document.getElementById for id with attr appended verbatim, e.g. id name and
        /// attr .value give document.getElementById('name').value; returns the unescaped result, or
        /// null if the script call throws.
        /// </summary>
        private async Task<string> _getElementById(string id, string attr ="")
        {
            try
            {
                string evaluation = await webView.ExecuteScriptAsync("document.getElementById('"+id+"')"+attr);
                return webViewTools.Unescape(evaluation);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
    
    /// <summary>
    /// Upload answer; only a status of OK counts as accepted.
    /// </summary>
    class UploadFileResponse
    {
        public string status { get; set; }
    }
    
    /// <summary>
    /// Answer of the random endpoint; random holds the signed file's address.
    /// </summary>
    class GetSignedFileUrlResponse
    {
        public string random { get; set; }
    }
}
