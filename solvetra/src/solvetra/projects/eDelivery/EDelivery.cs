/*
 * Automates writing a letter in the e-Delivery web portal inside a WebView2 progress form. After
 * StandardLogin handles sign-in, the response handler catches the authorized-address list, picks a
 * mailbox or asks the user to pick one, and navigates to that mailbox's inbox. The navigation
 * handler then fills the new-message form, injects the attachments through the page's calviTro
 * helpers, checks them and shows the browser. Once the send response is seen, its task id is
 * stored, and the matching entry in the SENT listing is reported as HTML through SendDataStatus.
 * Flags such as isEnd, isFormFilled, _hasUploaded, _showListEdelivery, waitingForUpo and messageId
 * stop each step from repeating across repeated navigation and response events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using solvetra.classes.AppClasses;
using solvetra.classes.Helpers;
using solvetra.ParamsParser;
using solvetra.WebActivity;
using solvetra.WebActivity.LoginService;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using MessageBox = solvetra.WebActivity.MessageBox;

namespace solvetra.projects.eDelivery
{
    internal class EDelivery : WebviewProgressForm, IProject
    {
        private StandardLogin standardLogin;
        private EDeliveryModel eDeliveryModel;
        private readonly EDeliveryParser eDeliveryParser;
        /// <summary>
        /// Set once the warning modal has been dismissed, so later navigations skip the polling for
        /// it.
        /// </summary>
        private bool _isWarningHandled;
        /// <summary>
        /// Checked and set under _uploadLock so that the attachments are injected at most once,
        /// even if navigation handlers overlap.
        /// </summary>
        private bool _hasUploaded;
        private const string FirstButtonSelector = "gds-button.d-block.mt-15";
        /// <summary>
        /// Button clicked on the application pages to open the new-message form.
        /// </summary>
        private const string NewMessageButton = "button.gds-button.gds-button--primary";

        /// <summary>
        /// Also serves as the prefix for the "?state" and "aplikacja/" URL checks in CheckUrl.
        /// </summary>
        private readonly string _eDeliveryBaseUrl = "https://edoreczenia.gov.pl/";

        private readonly object _uploadLock = new object();
        /// <summary>
        /// Empty until the send response is parsed. While it is empty, the send-response branch is
        /// allowed to run; once it is set, the SENT-listing branch is allowed instead.
        /// </summary>
        private string messageId = "";
        private bool _statusSent;
        /// <summary>
        /// Makes the authorized-address response be handled only once per run.
        /// </summary>
        private bool _showListEdelivery = false;
        /// <summary>
        /// Stops the catalogue entry from being clicked again after a send. It is cleared when the
        /// SENT listing does not yet contain the message.
        /// </summary>
        private bool waitingForUpo = false;
        /// <summary>
        /// Set before the first await of the fill sequence, so a second navigation event that
        /// arrives meanwhile does not fill the form again.
        /// </summary>
        private bool isFormFilled = false;
        public EDelivery(EDeliveryParser param) : base(80000)
        {
            // The model and parser come from the same parameter object. sourceUrl is set to the
            // portal root before the form starts.
            eDeliveryModel = param.Model;
            sourceUrl = _eDeliveryBaseUrl;
            eDeliveryParser = param;
        }

        void IProject.Start()
        {
            Init();
        }

        public override bool Start()
        {
            // The browser is hidden and progress is set to 0 before base.Start runs, so the user
            // first sees only the progress view.
            SystemVersion.Show();
            StartPosition = FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");
            Title = "e-Doręczenia";
            HideBrowser();
            return base.Start();
        }

        /// <summary>
        /// initWebview must finish before StandardLogin is created and the events are attached,
        /// because all of them use webView2.CoreWebView2. The catch-all filter routes every request
        /// of every context to WebResourceRequested.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();
            await initWebview();
            standardLogin = new StandardLogin(this, eDeliveryParser,"");
            standardLogin.HandleLoginSteps();
            webView2.CoreWebView2.NavigationCompleted += CheckUrl;
            webView2.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            webView2.CoreWebView2.WebResourceRequested += WebResourceRequestedHandler;
            webView2.CoreWebView2.WebResourceResponseReceived += WebResourceResponseReceivedHandler;
            HideBrowser();
        }

        /// <summary>
        /// Runs after every completed navigation. The helper script is injected again each time,
        /// because scripts added with ExecuteScriptAsync live only in the current document.
        /// </summary>
        private async void CheckUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string url = webView2.CoreWebView2.Source;
            LoadJsScript();
            if (!_isWarningHandled)
            {
                // HandleAndHideWarningInfo is async void and is not awaited, so it polls for the
                // modal alongside the rest of this handler.
                HandleAndHideWarningInfo();
            }

            if (url.Contains(_eDeliveryBaseUrl + "?state"))
            {
                Progress(30, "Wybieranie skrzynki");
                
                HideBrowser();

            }
            if (url.Contains(_eDeliveryBaseUrl + "aplikacja/"))
            {
                HideBrowser();
                // isEnd is set after the form has been filled and checked, so later navigations
                // inside the application return here.
                if(isEnd) return;
                
                Progress(50, "Wypełnianie pisma");
                

                if (await webViewTools.WaitForDynamicElement(NewMessageButton)) {
                    await webViewTools.clickElementBySelector(NewMessageButton);
                    
                }
                
                // The div wait is still evaluated on later calls; only the !isFormFilled check
                // stops a second fill.
                if (await webViewTools.WaitForDynamicDiv("class", "new-message-container") && !isFormFilled)
                {
                    isFormFilled = true;
                    await Task.Delay(1000);

                    await webViewTools.SetInputBySelector("input#searchInput", eDeliveryModel.AddressUri);
                    await webViewTools.SetInputBySelector("textarea.gov-textarea.message-content", eDeliveryModel.Message);
                    await webViewTools.SetInputBySelector("app-input-text.ng-pristine input", eDeliveryModel.Symbol, "class");
                    await webViewTools.SetInputBySelector("div.topic-input.w-100 input", eDeliveryModel.Topic);
                    Progress(90, "Załączanie plików");
                    await UploadFiles(eDeliveryModel.Attachments);
                    Progress(100, "Wysyłka pisma");
                    // Fires a bubbling input event on the message textarea so that the page's
                    // listeners pick up the value that was set by script.
                    await webView.ExecuteScriptAsync(@"
                        const textarea = document.getElementById('message-content');
                        if (textarea) {
                                textarea.dispatchEvent(new Event('input', { bubbles: true }));
                        }
                    ");
                    ShowBrowser();
                    List<UploadedFileInfo> uploadedFiles = await CheckUploadedFiles();
                    isEnd = true;

                    // ValidateFiles returns false only when it has collected errors or warnings.
                    // Both lists are then joined into one message and reported as an "err" status
                    // 400.
                    if (!ValidateFiles(uploadedFiles, eDeliveryModel.Attachments, out
                                var errorMessages, out var warningMessages))
                    {
                        if (errorMessages.Any() || warningMessages.Any())
                        {
                            SendDataStatus("err", 400,
                                string.Join(Environment.NewLine, errorMessages) + "\n" +
                                string.Join(Environment.NewLine, warningMessages));
                        }
                    }
                }
                
            }
        }
        /// <summary>
        /// Injects an embedded script into the current page. Being async void, it is not awaited by
        /// CheckUrl.
        /// </summary>
        private async void LoadJsScript()
        {
            if(webView != null)
            {
                await webView.ExecuteScriptAsync(EmbeddedResourceReader.ReadEmbeddedResource("solvetra.projects.eTaxOffice.ETaxScripts.js"));
            }
        }
        /// <summary>
        /// Checks for the modal up to ten times, 500 ms apart. The counter adds only the delays, so
        /// the time spent inside WaitForDynamicDiv is extra. If the modal never appears,
        /// _isWarningHandled stays false and the next navigation tries again.
        /// </summary>
        private async void HandleAndHideWarningInfo()
        {
            int elapsed = 0;
            if (webView != null)
            {
                while (elapsed < 5000)
                {
                    if (await webViewTools.WaitForDynamicDiv("class", "warning-modal set-focus ng-tns-c18-3 ng-trigger ng-trigger-flyInOut ng-star-inserted", 1))
                    {
                        
                        await webView.ExecuteScriptAsync("document.body.click();");
                        
                        _isWarningHandled = true;
                                          
                        break;
                    }

                    await Task.Delay(500);
                    elapsed = elapsed + 500;
                }
            }
        }

        private async Task UploadFiles(List<string> filePaths)
        {
            // An await cannot appear inside a lock, so only the check-and-set of _hasUploaded is
            // guarded, and the slower work runs afterwards.
            lock (_uploadLock)
            {
                if (_hasUploaded)
                {
                    return;
                }

                _hasUploaded = true;
            }
            // Builds the list from eDeliveryModel.Attachments and silently skips paths that do not
            // exist. Each file is read fully and Base64-encoded.
            var filePathsContent = eDeliveryModel.Attachments
                .Where(File.Exists)
                .Select((filePath) => new
                {
                    Name = Path.GetFileName(filePath),
                    Content = Convert.ToBase64String(File.ReadAllBytes(filePath))
                }).ToList();

            if (!filePathsContent.Any())
            {
                return;
            }

            foreach (var file in filePathsContent)
            {
                Progress(90, $"Dodawanie pliku - {file.Name}");
                // The name goes through JSON serialization so quotes are escaped: O'Brien.pdf
                // becomes "O'Brien.pdf" inside double quotes. The Base64 content contains no quote
                // characters, so a single-quoted literal is enough for it.
                await webView.ExecuteScriptAsync($"calviTro.uploadFileToWebView({JsonConvert.SerializeObject(file.Name)}, '{file.Content}');");
            }
        }

        private async Task<List<UploadedFileInfo>> CheckUploadedFiles()
        {
            // A JSON string returned by the page arrives quoted and escaped. Trimming the outer
            // quotes and unescaping restores raw JSON, so "[{\"file\":\"a.pdf\"}]" becomes
            // [{"file":"a.pdf"}]. A null page result arrives as "null" and leaves the empty list.
            var raw = await webView.ExecuteScriptAsync("calviTro.checkUploadedFiles();");
            List<UploadedFileInfo> uploadedFiles = new List<UploadedFileInfo>();
            raw = Regex.Unescape(raw.Trim('"'));
            if (raw != null && raw != "null")
            {
                uploadedFiles = JsonConvert.DeserializeObject<List<UploadedFileInfo>>(raw);
            }
            return uploadedFiles;
        }
        /// <summary>
        /// Compares files by name only, using three checks: whether the counts are equal, whether
        /// each uploaded name is expected, and whether each expected name was uploaded. Warning
        /// flags from the page add warnings. Example: expected a.pdf and b.pdf, uploaded only a.pdf
        /// with a warning. This gives a count error (1 vs 2), a missing-file error for b.pdf and
        /// one warning, so the result is false.
        /// </summary>
        private bool ValidateFiles(
    List<UploadedFileInfo> uploadedFiles,
    List<string> filePaths,
    out List<string> errorMessages,
    out List<string> warningMessages)
        {
            errorMessages = new List<string>();
            warningMessages = new List<string>();

            var expectedFileNames = filePaths.Select(path => Path.GetFileName(path)).ToList();

            if (uploadedFiles.Count != expectedFileNames.Count)
            {
                errorMessages.Add(
                    $"Ilość plików nie zgadza się. Dodane pliki w formularzu: {uploadedFiles.Count}, przekazane pliki do solveTra: {expectedFileNames.Count}"
                );
            }

            foreach (var uploaded in uploadedFiles)
            {
                if (!expectedFileNames.Contains(uploaded.FileName))
                {
                    errorMessages.Add($"Plik {uploaded.FileName} nie został znaleziony w liście plików.");
                }

                if (uploaded.HasWarning)
                {
                    warningMessages.Add($"Plik {uploaded.FileName} ma ostrzeżenie: {uploaded.WarningContent}");
                }
            }

            foreach (var fileName in expectedFileNames)
            {
                if (!uploadedFiles.Any(u => u.FileName == fileName))
                {
                    errorMessages.Add(
                        $"Plik {fileName} jest na liście plików przekazanych do solveTra, ale nie został znaleziony w dodanych plikach w formularzu."
                    );
                }
            }

            // Returns true only when there are neither errors nor warnings, so a warning alone
            // also fails validation.
            return !errorMessages.Any() && !warningMessages.Any();
        }


        /// <summary>
        /// type is "err" or "value" at the call sites here. The message is written to the file log
        /// first, then the serialized status is passed to the base class's ThreadAbortFunction with
        /// 0.
        /// </summary>
        private void SendDataStatus(string type, int status, string message)
        {
            GeneralScriptureStatus data = new GeneralScriptureStatus()
            {
                status = status,
                value = message,
                type = type
            };
            
            base.SaveFileLog(message, true);
            base.ThreadAbortFunction(0, JsonConvert.SerializeObject(data));
        }
        /// <summary>
        /// Called for every response. Three independent branches, chosen by POST method and URI,
        /// handle the address list, the send result and the SENT listing.
        /// </summary>
        private async void WebResourceResponseReceivedHandler(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var request = e.Request;


            // _showListEdelivery limits this branch to the first authorized-addresses response.
            if (request.Method == "POST" && request.Uri.Contains("/api/spdp/v1/discoveryPlus/authorizedAddresses") && _showListEdelivery == false)
            {
                using (var stream = await e.Response.GetContentAsync())
                using (var reader = new StreamReader(stream))
                {
                    var responseData = JsonConvert.DeserializeObject<EDeliveryAddressList>(await reader.ReadToEndAsync());

                    EDeliveryAddressData emptyAddress = new EDeliveryAddressData();
                    emptyAddress.EDADescription = "";
                    emptyAddress.eDeliveryAddress = "";
                    // A blank entry is always appended. It survives the null filter because its
                    // address is "" rather than null, and it sorts first by its empty description.
                    // So a response with one real mailbox yields exactly two entries, and one with
                    // none yields only the blank one.
                    responseData.eDeliveryAddressData.Add(emptyAddress);

                    var eDeliveryAddressData =
                      responseData.eDeliveryAddressData.Where(x => x.eDeliveryAddress != null)
                         .OrderBy(x => x.EDADescription).ToList();
                    _showListEdelivery = true;

                    // When only the blank entry is left, no mailbox is available and the run is
                    // reported as an error.
                    if (!eDeliveryAddressData.Any(x => !string.IsNullOrEmpty(x.eDeliveryAddress)))
                    {
                        SendDataStatus("err", 100, "Lista dostępnych skrzynek jest pusta");

                        return;
                    }

                    var messageBox = new MessageBox();

                    // The user-wait state is raised while a mailbox is chosen. It is lowered again
                    // only on the success path further down.
                    standardLogin.waitForUser = true;
                    WaitingForUserAction(true);
                    string selectedValue = "";

                    // Two entries means one real mailbox plus the blank one, so the real one is
                    // chosen without asking.
                    if (eDeliveryAddressData.Count == 2)
                    {
                        EDeliveryAddressData selectedItemData = eDeliveryAddressData.FirstOrDefault(x => !string.IsNullOrEmpty(x.eDeliveryAddress));
                        if (selectedItemData == null)
                        {
                            SendDataStatus("err", 100, "Nie znaleziono żadnej skrzynki e-Doręczeń");
                            return;
                        }
                        selectedValue = selectedItemData.eDeliveryAddress;
                    }
                    else
                    {
                         // The picker also offers the blank entry; choosing it yields an empty
                         // value, which is rejected just below.
                         selectedValue = messageBox.SelectFromList(eDeliveryAddressData, "EDADescription", "eDeliveryAddress", "Wybór skrzynki", "Wybierz skrzynkę, z której chcesz wysłać wiadomość.", 15, 460, true);
                    }

                    if (string.IsNullOrEmpty(selectedValue))
                    {
                        SendDataStatus("err", 100, "Nie została wybrana żadna skrzynka");
                        return;
                    }

                    var selectedItem = eDeliveryAddressData.FirstOrDefault(x => x.eDeliveryAddress == selectedValue);

                    // A mailbox whose context is "EntrepreneurEntity" is refused with a notice and
                    // an "err" status 400.
                    if (selectedItem?.context == "EntrepreneurEntity")
                    {
                        await MessageBox.ShowAsync("Wysyłanie e-deklaracji ze skrzynek służbowych będzie dostępne wkrótce. Spróbuj ponownie później lub skorzystaj ze skrzynki osobistej.", "Informacja");
                        SendDataStatus("err", 400, "Wysyłanie e-deklaracji ze skrzynek służbowych będzie dostępne wkrótce. Spróbuj ponownie później lub skorzystaj ze skrzynki osobistej.");
                        return;
                    }
                    standardLogin.waitForUser = false;
                    WaitingForUserAction(false);

                    
                    // The inbox URL contains "/aplikacja/", so the next CheckUrl call takes the
                    // form-filling branch.
                    webView.Navigate(getBaseUrl() + "/aplikacja/" + selectedValue + "/list/inbox");


                }
            }
            // Handles only the first send response, while messageId is still empty. If the
            // response carries no task id, messageId stays empty and a later send response is
            // processed again.
            if (request.Method == "POST" && request.Uri.Contains("/drafts/send") && string.IsNullOrEmpty(messageId))
            {
                using (var stream = await e.Response.GetContentAsync())
                using (var reader = new StreamReader(stream))
                {
                    try
                    {
                        var responseData = JsonConvert.DeserializeObject<MessageData>(await reader.ReadToEndAsync());
                        messageId = responseData?.messageTaskId;
                        await Task.Delay(1000); 
                        // After a one-second delay, the second catalogue entry in the side list is
                        // clicked once; waitingForUpo blocks repeated clicks.
                        if (waitingForUpo == false)
                        {
                            await webView.ExecuteScriptAsync(@"
                                var odebrane = document.querySelector('.catalogues.edor li:nth-child(2) app-link-button button');
                                    if (odebrane) {
                                            odebrane.click();
                                    }
                                ");
                            waitingForUpo = true;
                        }

                    }
                    catch (JsonException jsonEx)
                    {
                        Console.WriteLine("Błąd parsowania JSON: " + jsonEx.Message);
                    }
                }
            }

            // The URI must contain this exact SENT-listing query, and the branch runs only after a
            // task id has been stored.
            if (request.Method == "POST" && request.Uri.Contains("api/beuis/v2/messages?offset=0&limit=20&format=metadata&massMessagesGrouped=true&label=SENT&sortColumn=submissionDate&sortDirection=desc&service=eDelivery") && string.IsNullOrEmpty(messageId) == false)
            {


                using (var stream = await e.Response.GetContentAsync())
                using (var reader = new StreamReader(stream))
                {
                    var responseData = JsonConvert.DeserializeObject<ReceivedMessageData>(await reader.ReadToEndAsync());

                    // The sent message is found by matching its task id with the one from the send
                    // response. The summary includes only the first recipient.
                    var first = responseData.Messages.FirstOrDefault(x => x.MessageControlData.MessageTaskId == messageId);
                    if (first != null)
                    {
                        var participant = first.MessageMetadata.To.FirstOrDefault();
                        string info =
                        "<span class='naglowek'>Nadawca</span><br>" +
                        $"<span class='element'>Adres do e-doręczeń nadawcy:</span> {first.MessageMetadata.From.EDeliveryAddress}<br>" +
                        $"<span class='element'>Dane nadawcy:</span> {first.MessageMetadata.From.Contributor.CompanyName}<br><br><br>" +
                        "<span class='naglowek'>Adresat</span><br>" +
                        $"<span class='element'>Adres do e-doręczeń adresata:</span> {participant.EDeliveryAddress}<br>" +
                        $"<span class='element'>Dane adresata:</span> {participant.Contributor.CompanyName}<br><br><br>" +
                        "<span class='naglowek'>Dane wiadomości<br></span>" +
                        $"<span class='element'>Identyfikator wiadomości:</span> {first.MessageMetadata.MessageId}<br>" +
                        $"<span class='element'>Data:</span> {first.MessageMetadata.SubmissionDate}<br>";
                        // The HTML summary is reported as a "value" status 200.
                        SendDataStatus("value", 200, info);

                    } else
                    {
                        // The message is not in this listing yet, so waitingForUpo is cleared.
                        waitingForUpo = false;
                    }
                }





            }

        }

        /// <summary>
        /// Receives every request through the catch-all filter but does nothing with it.
        /// </summary>
        private void WebResourceRequestedHandler(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
        }
    }
    /// <summary>
    /// Shape of the send response; only messageTaskId is read.
    /// </summary>
    public class MessageData
    {
        public string messageTaskId { get; set; }
    }
    /// <summary>
    /// One mailbox from the authorized-addresses response. The handler reads eDeliveryAddress for
    /// selection and navigation, EDADescription for sorting and display, and context for the
    /// business-mailbox check.
    /// </summary>
    public class EDeliveryAddressData
    {
        public string eDeliveryAddress { get; set; }
        public string EDADescription { get; set; }
        public string EDARelationshipStatus { get; set; }
        public string userRole { get; set; }
        public string context { get; set; }
        public string EDAStatus { get; set; }
        public DateTime? validTo { get; set; }
        public string additionalData { get; set; }
        public string professionalTitle { get; set; }
        public string legalForm { get; set; }
        public string notification { get; set; }
        public string organizationEpuapId { get; set; }
        public string organizationFullName { get; set; }
        public string oidcApiUrl { get; set; }
        public string uaApiUrl { get; set; }
        public string providerName { get; set; }
    }

    public class EDeliveryAddressList
    {
        public List<EDeliveryAddressData> eDeliveryAddressData { get; set; }
    }
    public class ReceivedMessageData
    {
        public List<Message> Messages { get; set; }
    }

    public class Message
    {
        public MessageControlData MessageControlData { get; set; }
        public MessageMetadata MessageMetadata { get; set; }
    }

    
    /// <summary>
    /// MessageTaskId is the key that links a SENT-listing entry to the stored messageId.
    /// </summary>
    public class MessageControlData
    {
        public string MessageTaskId { get; set; }
        public bool MassMessage { get; set; }
        public bool Opened { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public string MessageType { get; set; }
        public List<LabelData> Labels { get; set; }
    }

    public class LabelData
    {
        public string Label { get; set; }
        public string MessageLocation { get; set; }
    }

    
    /// <summary>
    /// The summary uses From, the first entry of To, MessageId and SubmissionDate.
    /// </summary>
    public class MessageMetadata
    {
        public Participant From { get; set; }
        public List<Participant> To { get; set; }
        public string Subject { get; set; }
        public string MessageId { get; set; }
        public string ThreadId { get; set; }
        public string CaseId { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime SubmissionDate { get; set; }
        public string ShippingService { get; set; }
        public Dictionary<string, object> AdditionalData { get; set; }
        public string Service { get; set; }
    }

    public class Participant
    {
        public string EDeliveryAddress { get; set; }
        public Contributor Contributor { get; set; }
    }

    public class Contributor
    {
        public string CompanyName { get; set; }
    }

    /// <summary>
    /// Input for the form. AddressUri goes to the recipient search box, Message to the textarea,
    /// and Symbol and Topic to their inputs. Attachments holds file paths and starts as an empty
    /// list.
    /// </summary>
    class EDeliveryModel
    {
        public string AddressUri { get; set; }
        public string AddressDescription { get; set; }
        public string Topic { get; set; }
        public string Symbol { get; set; }
        public string Message { get; set; }
        public string CaseIdentifier { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();
    }


    /// <summary>
    /// Maps the objects returned by calviTro.checkUploadedFiles through their file, hasWarning and
    /// warningContent keys.
    /// </summary>
    public class UploadedFileInfo
    {
        [JsonProperty("file")]
        public string FileName { get; set; }

        [JsonProperty("hasWarning")]
        public bool HasWarning { get; set; }

        [JsonProperty("warningContent")]
        public string WarningContent { get; set; }
    }
}
