/*
 * Drives the ZUS portal in an embedded WebView2 to import one local file into its document-import
 * workbox, then hands the page back to the user. Navigation events feed checkUrl. It clicks
 * through the context-choice pages to the general area, then, in one handler run, reads session
 * data from the page, clears the import list, uploads the file, checks the server's list and
 * warnings, fetches roles and imports. Each server call goes through zusSendPostData, which copies
 * the browser's cookies and the scraped X-Session-Verify token onto a plain HTTP request, so
 * getAuthData must succeed before any of them. Boolean fields record which stage has begun, and
 * the reload after import shows one closing message. The remaining classes are JSON shapes for the
 * portal's answers.
 */
using solvetra.classes.AppClasses;
using solvetra.WelteTix;
using solvetra.ParamsParser;
using solvetra.projects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using solvetra.classes.Models;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using MessageBox = solvetra.WebActivity.MessageBox;

namespace solvetra {
    /// <summary>
    /// The stage flags below are only ever set to true and never cleared, so each stage, including
    /// the import, runs at most once per window.
    /// </summary>
    public class EzusWebview : WebviewProgressForm, IProject

    {
        public EZusParser paramsParser;
        private bool _mObywatelAuth;
        /// <summary>
        /// Value of the hidden uploaderId input in the import form, read by getAuthData; the
        /// upload, list and import calls all send it.
        /// </summary>
        private string _uploaderId;
        /// <summary>
        /// Content of the page's X-Session-Verify meta tag, sent back as a header on every portal
        /// POST by zusSendPostData.
        /// </summary>
        private string _sessionVerify;
        private string _userAgent;
        /// <summary>
        /// Set when the import sequence begins; from then on the navigation clicks and the import
        /// branch are skipped on later events.
        /// </summary>
        private bool _startUploadFile;
        private bool _startLogin = false;
        private bool _redirectToMobywatel = false;
        private bool isSuccess = false;
        /// <summary>
        /// Set on the first arrival in the general area; together with _startUploadFile it selects
        /// which checkUrl branch runs.
        /// </summary>
        private bool _startInbox = false;
        /// <summary>
        /// Keeps the closing alert or error box to a single showing, even if the page navigates
        /// again afterwards.
        /// </summary>
        private bool _endMessageShown = false;
        private string SiteUrl = "https://www.zus.pl/portal/obszar-ubezpieczonego.npi";
        
        public EzusWebview(EZusParser ParamsParser) : base(80000) {
            this.paramsParser = ParamsParser;
            _mObywatelAuth = !string.IsNullOrEmpty(paramsParser.epuapLogin) && !string.IsNullOrEmpty(paramsParser.epuapPass);
            this.sourceUrl = SiteUrl;
        }

        /// <summary>
        /// Interface entry point; it only calls the inherited Init.
        /// </summary>
        void IProject.Start()
        {
            Init();
        }

        /// <summary>
        /// Shows the version, centres the form and sets progress to 0 before the base start loads
        /// sourceUrl.
        /// </summary>
        public override bool Start()
        {
            SystemVersion.Show();
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");
            return base.Start();
        }

        /// <summary>
        /// checkUrl is attached only after the WebView2 core is ready and before the login steps
        /// begin, so every navigation that the login causes reaches it.
        /// </summary>
        protected override async void InitializeComponent() {
            base.InitializeComponent();
            await initWebview();
            webView2.CoreWebView2.NavigationCompleted += checkUrl;
            
            var loginService = new WebActivity.LoginService.StandardLogin(this, paramsParser);
            loginService.HandleLoginSteps();

            Title = "Przygotowanie dokumentu";
            
        }

        /// <summary>
        /// Reads both values the portal POSTs need from the live page and stores them in fields;
        /// the user agent is captured too, so the HTTP requests match the browser.
        /// </summary>
        private async Task<bool> getAuthData()
        {
            _userAgent = webView.Settings.UserAgent;
            int tryCount = 0;
            int tryLimit = 5;
            bool success = false;
            // tryCount is raised before the test and the loop runs while it is at most 5, so there
            // are up to six reads, each after a 500 ms wait, about three seconds in all.
            do
            {
                await Task.Delay(500);
                tryCount++;
                // The script result comes back JSON-encoded, hence Unescape; a missing element can
                // come back as the text null, which the checks below reject along with empty
                // strings.
                string sessionVerify = await webView.ExecuteScriptAsync("document.querySelector('meta[http-equiv=\"X-Session-Verify\"]').content");
                _sessionVerify = webViewTools.Unescape(sessionVerify);
	            
                string uploaderId = await webView.ExecuteScriptAsync("document.querySelector('#obwImportUploaderId [name=\"uploaderId\"]').value;");
                _uploaderId = webViewTools.Unescape(uploaderId);

                bool authDataOk = !string.IsNullOrEmpty(_sessionVerify) && _sessionVerify != "null";
                bool uploaderIdOk = !string.IsNullOrEmpty(_uploaderId) && _uploaderId != "null";

                if (authDataOk && uploaderIdOk)
                {
                    success = true;
                }
                
                
            } while (!success && tryCount <= tryLimit);
	                

            return success;
        }
        
        /// <summary>
        /// Runs after every completed navigation and picks a branch from the current address and
        /// the stage flags, acting as a small state machine.
        /// </summary>
        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;

            // Context-choice and login pages: while no stage has started, the browser is hidden,
            // the page gets two seconds to render, and then the first tile card is clicked.
            if ((absoluteUri.IndexOf("https://www.zus.pl/ezus/wybor-kontekstu") > -1 || absoluteUri.IndexOf("https://www.zus.pl/ezus/login-gov") > -1 || absoluteUri.IndexOf("https://www.zus.pl/ezus/logowanie/login-profil-zaufany") > -1))
            {
                if (!_startUploadFile && !_startInbox)
                {
                    HideBrowser();
                    await Task.Delay(2000);
                    await webView.ExecuteScriptAsync("document.getElementsByTagName('eds-tile-card')[0].click()");    
                    // Returning here leaves the later branches for the navigation the click
                    // causes.
                    return;    
                }
                
            }

            // From the payer or insured area, the script clicks the #a_ogolny link to reach the
            // general area.
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/obszar-platnika.npi") > -1 ||
                absoluteUri.IndexOf("https://www.zus.pl/portal/obszar-ubezpieczonego.npi") > -1)
            {
                if (!_startUploadFile && !_startInbox)
                {
                    await Task.Delay(500);
                    await webView.ExecuteScriptAsync("document.querySelector('#a_ogolny').click()");
                    return;
                }
            }

            // On the first arrival, _startInbox is set and the #OBW0031 hash is requested;
            // absoluteUri is unchanged, so the next branch also matches in this same call and the
            // import starts at once.
            if (absoluteUri == "https://www.zus.pl/portal/obszar-ogolny.npi" && !_startUploadFile && !_startInbox)
            {
                _startInbox = true; 
                webView.Navigate("https://www.zus.pl/portal/obszar-ogolny.npi#OBW0031");
            }
            
            if (absoluteUri == "https://www.zus.pl/portal/obszar-ogolny.npi" && _startInbox && !_startUploadFile)
            {
                Progress(20, "Przejście do skrzynki roboczej");
                _startUploadFile = true;
                Progress(30, "Pobieranie danych sesji");
                // Must come first, because every later POST sends _sessionVerify and _uploaderId.
                bool gotAuthData = await getAuthData();
                if (!gotAuthData)
                {
                    ThreadAbortFunction("Nie można pobrać danych sesji", false);
                }

                Progress(40, "Przygotowanie do wysłania pliku");
                // Empties the server-side import list so that the list fetched after the upload
                // holds only this file.
                bool wyczyscListe = await this.wyczyscListe();
                if (!wyczyscListe)
                {
                    ThreadAbortFunction("Nie można wyczyścić plikow", false);
                }
                
                Progress(50, "Wczytywanie pliku");
                bool uploadFileOk = await uploadFile();
                if (!uploadFileOk)
                {
                    ThreadAbortFunction("Nie można wyslać pliku", false);
                }

                Progress(60,"Sprawdzanie wysłanego pliku");
                ListUploadedFilesResponse listUploadedFiles = await listaWczytanych();
                // Exactly one file is expected in the list; zero or several count as failure.
                if (listUploadedFiles == null || listUploadedFiles.dane.Count != 1)
                {
                    ThreadAbortFunction("Nie można pobrać listy plików", false);
                }

                var errors = walidujPrzeslanePliki(listUploadedFiles);
                // Any portal warning stops the import: the browser is shown, the user is told, and
                // the page goes to the payer area; isEnd is not set on this path.
                if (errors.Count > 0)
                {
                    ShowBrowser(false);
                	WebActivity.MessageBox.Show("Pliki nie spełniają wymagań, np. NIP lub nazwa firmy nie zgadza się z rejestrami GUS, niepotrzebnie wpisany jest dokument tożsamości itd.: "+string.Join(", ",errors)+Environment.NewLine+Environment.NewLine+"Sprawdź dane na stronie ZUS i podaj prawidłowe dane w formularzu, żeby można było zaimportować prawidłowo dane.", "Informacja");
                    webView.Navigate("https://www.zus.pl/portal/obszar-platnika.npi?jezyk=pl#KPL0001");
                    return;
                }
                
                Progress(70,"Pobieranie ról dla dokumentu");
                // Roles are requested for the type and full id of the single listed file.
                RolesExist rolesExist = await pobierzRoleDlaDokumentu(listUploadedFiles.dane.First().typ, listUploadedFiles.dane.First().id.fullId);
                if (rolesExist == null)
                {
                    ThreadAbortFunction("Brak roli aby zaimportować pliki", false);
                    return;
                }

                // With exactly one role, its roleId is used; with several, the user picks one; if
                // rolesExist is false, roles stays empty and the import is still sent.
                string roles = "";
                if (rolesExist.rolesExist && rolesExist.roles.Count == 1)
                {
                    roles = rolesExist.roles.First().roleId;
                }
                else if(rolesExist.rolesExist && rolesExist.roles.Count > 1)
                {
                    WebActivity.MessageBox msg = new WebActivity.MessageBox();
                    roles = msg.SelectRolesForm(rolesExist.roles);
                    if (string.IsNullOrEmpty(roles))
                    {
                        ThreadAbortFunction("Nie wybrano roli", false);
                        return;
                    }
                }
                
                Progress(80,"Importowanie pliku");
                ImportResponse jsonImport = await importuj(_uploaderId, roles);
                // The portal reports success as the string true in stan, not as a JSON boolean.
                if (jsonImport != null && jsonImport.stan == "true")
                {
                    Progress(100,"Zaimportowano plik");
                    ShowBrowser(false);
                    // The reload fires NavigationCompleted again; because isEnd is set below, the
                    // last branch then shows the closing message.
                    webView.Reload();
                    isSuccess = true;
                }
                else
                {
                    ShowBrowser(false);
                    webView.Reload();
                }
                isEnd = true;
                return;
            }
            
            
            // IndexOf rather than equality, so the address still matches when it carries a hash;
            // it fires only after the import branch has finished.
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/obszar-ogolny.npi") > -1 && _startUploadFile  && isEnd && !_endMessageShown)
            {
                _endMessageShown = true;
                if (isSuccess)
                {
                    // Tells the user to open the imported draft and send it; Alert2 draws over
                    // webView2.
                    WebActivity.AlertService.Alert2.Show(webView2, "Wejdź w edycję dokumentu, a następnie go wyślij. Zmień kontekst jeśli nie widać dokumentu.","text");
                }
                else
                {
                    WebActivity.MessageBox.Show("Nie można zaimportować plików", "Informacja");
                }
            }
                
        }

        /// <summary>
        /// Builds "name - warning" for each listed file with a non-empty warning, e.g. file a.xml
        /// with warning X gives "a.xml - X"; an empty result means no problems.
        /// </summary>
        private List<string> walidujPrzeslanePliki(ListUploadedFilesResponse listFiles)
        {
            List<string> errors = new List<string>();
            foreach (ListUploadedFilesData v in listFiles.dane)
            {
                if (!string.IsNullOrEmpty(v.warning))
                {
                    errors.Add(v.nazwa+" - "+ v.warning);
                }
            }

            return errors;
        }
        
        /// <summary>
        /// Posts the uploader id and the chosen role id. Success needs both a successful response
        /// and a requestUri exactly equal to the posted url; anything else aborts the run and
        /// returns null.
        /// </summary>
        private async Task<ImportResponse> importuj(string uploaderId, string roles)
        {
            string url = "https://www.zus.pl/portal/obw/importDokumentow/importuj.npi";
            MultipartFormDataContent dataRequest = new MultipartFormDataContent();
            dataRequest.Add(new StringContent(uploaderId), "uploaderId");
            dataRequest.Add(new StringContent(roles), "roles");
            
            try
            {
                ResponseData response = await zusSendPostData(url, dataRequest);
                if (response.isSuccess && response.requestUri.Equals(url))
                {
                    return JsonConvert.DeserializeObject<ImportResponse>(response.stringContent);
                }
                else
                {
                    ThreadAbortFunction($"Nie udało się zaimportować pliku. Status: {response.status}", false);
                    return null;
                } 
             
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się zaimportować pliku: " + e.Message, false);
                return null;
            }
        }
        
        
        /// <summary>
        /// Unlike importuj, an unsuccessful response returns null here without aborting; the caller
        /// aborts on null.
        /// </summary>
        private async Task<RolesExist> pobierzRoleDlaDokumentu(string type, string id)
        {
            string url = "https://www.zus.pl/portal/obw/importDokumentow/pobierzRoleDlaDokumentu.npi";
            MultipartFormDataContent dataRequest = new MultipartFormDataContent();
            dataRequest.Add(new StringContent(type), "type");
            dataRequest.Add(new StringContent(id), "id.fullId");
            try
            {
                ResponseData response = await zusSendPostData(url, dataRequest);
                if (response.isSuccess && response.requestUri.Equals(url))
                {
                    return JsonConvert.DeserializeObject<RolesExist>(response.stringContent);
                }
                return null;
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się pobrać roli dla dokumentu. Error: " + e.Message, false);
                return null;
            }
        }
        
        /// <summary>
        /// Sends only the _hash field naming the workbox view; success uses the same requestUri
        /// check as the other posts.
        /// </summary>
        private async Task<bool> wyczyscListe()
        {
            string url = "https://www.zus.pl/portal/obw/importDokumentow/wyczyscListe.npi";
            try
            {
                MultipartFormDataContent dataRequest = new MultipartFormDataContent();
                dataRequest.Add(new StringContent("#OBW0031"), "_hash");
                ResponseData response = await zusSendPostData(url, dataRequest);
                return response.isSuccess && response.requestUri.Equals(url);
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się wyczyscić listy. Error: "+e.Message, false);
                return false;
            }
        }
        
        private async Task<HttpClientHandler> getHttpClientHandler()
        {
            List<CoreWebView2Cookie> cookies = await webView.CookieManager.GetCookiesAsync(webView.Source);
            
            HttpClientHandler handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            foreach (var cookie in cookies)
            {
                handler.CookieContainer.Add(new Uri("https://www.zus.pl"+cookie.Path), new Cookie(cookie.Name, cookie.Value));
            }

            return handler;
        }
        
        /// <summary>
        /// Reads the whole file into memory and labels it with a MIME type looked up from the file
        /// name's extension; the uploadedFile part carries the original file name, and uploaderId
        /// goes alongside it.
        /// </summary>
        private async Task<bool> uploadFile()
        {
            string url = "https://www.zus.pl/portal/fileUpload.npi";
            try
            {
                var dataRequest = new MultipartFormDataContent();
                
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(paramsParser.filePath));
                string mimeType = MimeMapping.GetMimeMapping(System.IO.Path.GetFileName(paramsParser.filePath));

                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                dataRequest.Add(fileContent, "uploadedFile", System.IO.Path.GetFileName(paramsParser.filePath));
                dataRequest.Add(new StringContent(_uploaderId), "uploaderId");
                ResponseData response = await zusSendPostData(url, dataRequest);
                return response.isSuccess && response.requestUri.Equals(url);
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się załadować pliku. Error: "+e.Message, false);
                return false;
            }
        }
        
        /// <summary>
        /// The body is parsed whatever the response status; request or parse errors abort with true
        /// as the second argument, unlike the other calls.
        /// </summary>
        private async Task<ListUploadedFilesResponse> listaWczytanych()
        {
            try
            {
                string url = "https://www.zus.pl/portal/obw/importDokumentow/listaWczytanych.npi";
                MultipartFormDataContent dataRequest = new MultipartFormDataContent();
                dataRequest.Add(new StringContent(_uploaderId), "uploaderId");
                ResponseData response = await zusSendPostData(url, dataRequest);
                return JsonConvert.DeserializeObject<ListUploadedFilesResponse>(response.stringContent);
                    
            }
            catch (Exception e)
            {
                ThreadAbortFunction("Nie udało się pobrać listy wczytanych plików. Error: "+e.Message, true);
                return null;
            }

        }
        
        /// <summary>
        /// Every portal POST passes through here, so each one carries the scraped session token,
        /// the browser's user agent, an XMLHttpRequest marker and the current cookies, both in the
        /// handler and as a header.
        /// </summary>
        public async Task<ResponseData> zusSendPostData(string url, MultipartFormDataContent formData = null)
        {
            HttpClientHandler handler = await getHttpClientHandler();
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            headers.Add(new KeyValuePair<string, string>("X-Session-Verify", _sessionVerify));
            headers.Add(new KeyValuePair<string, string>("User-Agent", _userAgent));
            headers.Add(new KeyValuePair<string, string>("X-Requested-With", "XMLHttpRequest"));
            // Cookies are read for webView2's address at the moment of the call and joined as
            // name=value pairs separated by "; ", e.g. a=1 and b=2 give "a=1; b=2".
            var cookies = await webView2.CoreWebView2.CookieManager.GetCookiesAsync(webView2.Source.AbsoluteUri);
            string cookiesHeader = "";
            foreach (CoreWebView2Cookie cookie in cookies)
            {
                if (cookiesHeader != "")
                {
                    cookiesHeader += "; ";
                }
                cookiesHeader += cookie.Name+"="+cookie.Value;
            }
            headers.Add(new KeyValuePair<string, string>("Cookie", cookiesHeader));
            return await generalFunctions2.sendFormData(url, handler, headers, formData);
        }
    }
    
    /// <summary>
    /// One entry of the uploaded-files list; property names match the portal's JSON keys for
    /// Newtonsoft. This file reads only nazwa, warning, typ and id.fullId.
    /// </summary>
    public class ListUploadedFilesData
    {
        public IdFile id { get; set; }
        public string nazwa { get; set; }
        public string wersja { get; set; }
        public bool status { get; set; }
        public string info { get; set; }
        public string warning { get; set; }
        public string typ { get; set; }
        public string contentType { get; set; }
        public int sekcja { get; set; }
        public string nazwaSekcji { get; set; }
    }


    /// <summary>
    /// Identifier of a listed file; only fullId is sent back, as id.fullId in the role query.
    /// </summary>
    public class IdFile
    {
        public string idOb { get; set; }
        public object idObCz2 { get; set; }
        public object idObCz3 { get; set; }
        public object idObCz4 { get; set; }
        public object idObCz5 { get; set; }
        public string fullId { get; set; }
    }
    
    /// <summary>
    /// Top-level answer of the list call; dane holds the entries, and checkUrl expects exactly one.
    /// </summary>
    public class ListUploadedFilesResponse
    {
        public List<ListUploadedFilesData> dane { get; set; }
    }
    
      
    /// <summary>
    /// Answer to the role query; rolesExist and the roles count decide whether the role is taken,
    /// chosen by the user or left empty.
    /// </summary>
    public class RolesExist
    {
        public bool rolesExist { get; set; }
        public List<Role> roles { get; set; }
    }
    
    /// <summary>
    /// A role offered for the import; roleId is the value posted to importuj.
    /// </summary>
    public class Role
    {
        public string role { get; set; }
        public string contextName { get; set; }
        public string roleId { get; set; }
        public object idKsiZus { get; set; }
    }
    
    
    /// <summary>
    /// Import result; stan is compared as a string with true.
    /// </summary>
    public class ImportResponse
    {
        public int robocze { get; set; }
        public string stan { get; set; }
    }
}
