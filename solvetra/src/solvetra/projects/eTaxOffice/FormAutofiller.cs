/*
 * Hosts a WebView2 page that logs into the tax office site, optionally switches to an organization
 * context, then fills a configured sequence of form steps field by field. After the user submits,
 * it polls the document API for the confirmation (UPO) and reports the result. InitializeComponent
 * wires NavigationCompleted to CheckUrl, which drives the whole flow, and WebMessageReceived to
 * the handlers for the send buttons. Those send buttons get click listeners injected into the
 * page. Shared state in _token, _isProcessing, getUpo, _isWaitingForUpo and the base isEnd flag is
 * read by ProgressForm_FormClosed to decide which result is written when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolveTra.Common.Enums;
using SolveTra.Common.Extensions;
using solvetra.classes.AppClasses;
using solvetra.classes.WelteTix;
using solvetra.classes.Helpers;
using solvetra.classes.Models;
using solvetra.classes.ParamsParser;
using solvetra.Managers;
using solvetra.WebActivity.LoginService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Image = System.Drawing.Image;

namespace solvetra.projects.eTaxOffice
{
    /// <summary>
    /// Calls made through IProject.Start run Init. The public Start override is a separate entry
    /// point that shows the window with initial progress.
    /// </summary>
    [Obsolete("Zalecam używanie klasy ETaxNew")]
    internal class FormAutofiller : WebviewProgressForm, IProject
    {
        private StandardLogin? _standardLogin;
        private readonly FormAutoFillerParser _params;
        private ETaxSessionManager? _sessionManager;
        private WebViewTools? _webViewTools;
        /// <summary>
        /// Set to true just before navigating to the form URL, so that a later completed navigation
        /// to the login callback URL does not start that navigation again.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Taken in UTC when the form is created. GetUPOAsync accepts only documents whose
        /// submitDate falls within 30 minutes after this moment.
        /// </summary>
        private readonly DateTime _startDate;
        /// <summary>
        /// Bearer token for the document API. It is refreshed from the session info at the first
        /// step, at the last step and in FinalizeProcess.
        /// </summary>
        private string _token = String.Empty;
        /// <summary>
        /// Set only by FinalizeProcess. Together with isEnd and _token, it picks the message
        /// written on close.
        /// </summary>
        private bool getUpo = false;
        /// <summary>
        /// True while GetUPOAsync is polling and is about to close the app. Closing the window in
        /// that state reports that the document was sent but the UPO was not fetched.
        /// </summary>
        private bool _isWaitingForUpo = false;

        /// <summary>
        /// The start URL depends on ChangeContext: with it, the page opens the services page so the
        /// organization switch can happen first; without it, the page goes straight to the form
        /// URL.
        /// </summary>
        public FormAutofiller(FormAutoFillerParser param) : base(80000)
        {
            _params = param;
            _startDate = DateTime.Now.ToUniversalTime();

            if (_params.ChangeContext)
            {
                sourceUrl = "https://urzadskarbowy.gov.pl/services";
            }
            else
            {
                sourceUrl = _params.Model.FormUrl;
            }
        }

        void IProject.Start()
        {
            Init();
        }


        public override bool Start()
        {
            SystemVersion.Show();
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Progress(0, "Wczytywanie strony");
            this.Title = _params.Model.Title;

            return base.Start();
        }

        /// <summary>
        /// The WebView must finish initializing before the helpers that wrap it are built. The
        /// event handlers are subscribed last, so CheckUrl never runs before _sessionManager and
        /// _webViewTools exist.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();

            await this.initWebview();

            _standardLogin = new StandardLogin(this, _params, null);
            _standardLogin.HandleLoginSteps();

            _sessionManager = new ETaxSessionManager(webView, _params.Model.FormUrl);
            _webViewTools = new WebViewTools(webView, this);

            webView2.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
            webView2.CoreWebView2.NavigationCompleted += CheckUrl;
            this.Title = _params.Model.Title;
            HideBrowser();
        }

        /// <summary>
        /// The messages arrive from click listeners that HandleLastStepAsync and
        /// AddListenerForECorrespondence inject through AddClickListener. Any other message text is
        /// ignored.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            String message = e.TryGetWebMessageAsString();

            if (message == "sendButtonClicked")
            {
                OnSendButtonClicked();
            }
            if (message == "sendECorespondenceButtonClicked")
            {
                OnSendECorrespondenceButtonClicked();
            }
        }

        /// <summary>
        /// Waits for the consent document without closing the app (closeApp is false). It moves on
        /// to the form unless GetUPOAsync ended in its exception branch, which is the only path
        /// that returns the error-prefixed text.
        /// </summary>
        private async void OnSendECorrespondenceButtonClicked()
        {
            String upoModel = await GetUPOAsync(_token, false);

            if (!upoModel.Contains("Wystąpił błąd:"))
            {
                _isProcessing = true;

                webView.Navigate(_params.Model.FormUrl);
            }
        }

        /// <summary>
        /// The loading message stays visible while GetUPOAsync polls, and GetUPOAsync hides it in
        /// its finally block. If the duplicate-document modal appears instead, no UPO is requested.
        /// </summary>
        private async void OnSendButtonClicked()
        {
            await webViewTools.ShowLoadingMessage("Nie zamykaj okna, trwa wczytywanie UPO...");

            if (await IsDocumentAlreadyExists())
            {
                HideBrowser();
                MessageBox.Show("Identyczny dokument już został złożony. Należy poprawić dane w formularzu bądź użyć inny typ dokumentu.");
                LogWriter.ResultFile("Identyczny dokument już został złożony. Należy poprawić dane w formularzu bądź użyć inny typ dokumentu.");
            }
            else
            {
                await GetUPOAsync(_token);
            }
        }

        /// <summary>
        /// Polls for the duplicate-document modal every 500 ms while elapsed is below 5000. Elapsed
        /// takes the values 0, 500, …, 4500, so there are at most 10 checks, each also lasting as
        /// long as WaitForDynamicDiv takes. The first hit returns true at once.
        /// </summary>
        private async Task<Boolean> IsDocumentAlreadyExists()
        {
            int maxWaitTime = 5000;
            int elapsed = 0;
            bool result = false;

            while (elapsed < maxWaitTime)
            {
                if (await webViewTools.WaitForDynamicDiv("class", "SendingBlockModal_modalText_wWDsj", 1))
                {
                    result = true;
                    break;
                }

                await Task.Delay(500);

                elapsed += 500;
            }

            return result;
        }

        /// <summary>
        /// The branches are tested in order. Once isEnd and getUpo are set and a token exists, the
        /// first message wins, even if _isWaitingForUpo is also true. The "sent, no UPO" message
        /// with code 200 applies only outside that case.
        /// </summary>
        protected override async void ProgressForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            if (isEnd && getUpo && !string.IsNullOrEmpty(_token))
            {
                LogWriter.ResultFile("Operacja została przerwana przez użytkownika w momencie akceptacji wysłania deklaracji.");
            }
            else if (isEnd && !getUpo)
            {
                ThreadAbortFunction(0, "OK");
            }
            else if (_isWaitingForUpo)
            {
                LogWriter.ResultFile("Wysłano, ale nie udało się pobrać UPO.", true, 200);
            }
            else if (e.CloseReason == CloseReason.UserClosing)
            {
                LogWriter.ResultFile("Operacja została przerwana przez użytkownika (1)");
            }
            else
            {
                ThreadAbortFunction(0, "OK");
            }
        }

        /// <summary>
        /// Runs after every completed navigation. When the session is logged in, it re-injects the
        /// helper script, hides the browser if there are steps to fill, and hides the back button.
        /// It then routes by URL.
        /// </summary>
        private async void CheckUrl(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            String url = webView2.CoreWebView2.Source;

            #region Logowanie

            var resultOfGetSessionInfo = await _sessionManager.GetSessionInfoAsync();
            if (resultOfGetSessionInfo.IsLogged)
            {
                LoadJsScript();

                if (_params.Model.FormSteps.Any())
                {
                    HideBrowser();
                }

                await webViewTools.HideBackButton();
            }

            // On the login callback URL, it switches context when asked; otherwise it navigates to
            // the form, once. A successful switch clears ChangeContext, so a later callback
            // navigation goes to the form instead. Any other logged-in URL containing the form URL
            // starts step processing.
            if (resultOfGetSessionInfo.IsLogged && url.Contains("https://urzadskarbowy.gov.pl/?code"))
            {
                if (_params.ChangeContext)
                {
                    await ChangeContextAsync();
                }
                else if (!_isProcessing)
                {
                    _isProcessing = true;
                    webView.Navigate(_params.Model.FormUrl);
                }
            }
            else if (resultOfGetSessionInfo.IsLogged && !url.Contains("https://urzadskarbowy.gov.pl/?code") && url.Contains(_params.Model.FormUrl))
                await ProcessFormStepsAsync(resultOfGetSessionInfo);
            #endregion
        }

        #region Zmiana kontekstu

        /// <summary>
        /// A click on the list entry happens only when the session manager reports that the switch
        /// succeeded. Clearing the flag keeps CheckUrl from switching again.
        /// </summary>
        private async Task ChangeContextAsync()
        {
            if (await _sessionManager.ChangeContext(_params.Model.OrganizationNip))
            {
                await _webViewTools.ClickOnUlElement(_params.Model.OrganizationNip);
                _params.ChangeContext = false;
            }
        }

        #endregion

        /// <summary>
        /// Steps run in StepNumber order, not list order. ShowProgress divides a field's ID by
        /// totalFields. With IDs numbered across all steps, as AssignFieldIDs does, steps of 4, 4
        /// and 2 fields give a total of 10, so field ID 7 shows 70%. Each step starts with
        /// hasRepeated false, so every step gets its own single automatic retry.
        /// </summary>
        private async Task ProcessFormStepsAsync(SessionModel? sessionInfo)
        {
            List<FormStep> formSteps = _params.Model.FormSteps.OrderBy(x => x.StepNumber).ToList();

            double totalFields = formSteps.Sum(step => step.Fields.Count);
            double totalSteps = formSteps.Count;

            foreach (var formStep in formSteps)
            {
                if (formStep.StepNumber == 1)
                {
                    await InitializeFirstStepAsync(sessionInfo);
                }
                await ProcessFormStepAsync(formStep, totalSteps, totalFields, false);

                if (formStep.MessageOnTop is not null)
                    await webViewTools.AddTopMessageOnPage(formStep.MessageOnTop);

                // Obsługa ostatniego kroku
                if (formStep.IsLastStep is true)
                {
                    await HandleLastStepAsync(sessionInfo, formStep);
                }
            }

            // Finalizacja procesu
            if (formSteps.Count > 0)
            {
                // This runs only when at least one step exists. It marks the end state that
                // ProgressForm_FormClosed reads.
                FinalizeProcess(sessionInfo);
            }
        }

        /// <summary>
        /// The token is kept only if the session has a non-empty one. When the no-consent modal is
        /// present, a listener is attached to its send button and the browser is shown so the user
        /// can answer it.
        /// </summary>
        private async Task InitializeFirstStepAsync(SessionModel? sessionInfo)
        {
            if (!string.IsNullOrEmpty(sessionInfo?.AccessToken))
            {
                _token = sessionInfo.AccessToken;
            }

            var result = await CheckECorrespondence();
            if (result)
            {
                await AddListenerForECorrespondence();
                ShowBrowser(false);
            }
        }

        /// <summary>
        /// Loop trace: on the first pass with validation errors, HandleErrorsAsync returns (true,
        /// true) and every field of the step is written again. On a second pass with errors, it
        /// waits for the user to fix them and returns (false, false), which ends the loop. After
        /// any error path, isValueInserted is forced to true. Without errors, the browser is hidden
        /// and the next button is clicked if ShouldClickNextButtonAsync allows it.
        /// </summary>
        private async Task<(bool fieldWriteStatus, bool hasRepeated)> ProcessFormStepAsync(FormStep formStep, double totalSteps, double totalFields, bool hasRepeated)
        {
            bool repeatStep;
            bool isValueInserted;

            do
            {
                var result = await InsertFieldsAsync(formStep, totalFields);

                isValueInserted = result == FieldWriteStatus.SaveSuccessful;

                if (await webViewTools.CheckForErrors())
                {
                    var (shouldRepeat, updatedHasRepeated) = await HandleErrorsAsync(formStep, hasRepeated);
                    repeatStep = shouldRepeat;
                    hasRepeated = updatedHasRepeated;
                    isValueInserted = true;
                }
                else
                {
                    HideBrowser();
                    repeatStep = false;
                    if (await ShouldClickNextButtonAsync(formStep, result, (int)totalSteps))
                    {
                        await ClickNextButtonAsync(formStep);
                    }
                }

            } while (repeatStep);

            HideBrowser();

            return (isValueInserted, hasRepeated);
        }


        /// <summary>
        /// Example: field 3 of 8 gives 37.5, which Math.Round rounds to the even value 38. Any
        /// result of 100 or more shows the completion text instead of a percentage.
        /// </summary>
        private void ShowProgress(int fieldNumber, double totalFields)
        {
            var percent = (int)Math.Round((fieldNumber / totalFields) * 100);

            if (percent >= 100)
            {
                this.Progress(
                    100,
                    "Proces wprowadzania danych został zakończony. Proszę o weryfikację i przesłanie dokumentu."
                );
            }
            else
            {
                this.Progress(
                    percent,
                    $"Wprowadzam dane: {percent}%"
                );
            }
        }


        /// <summary>
        /// A step with no fields counts as fully saved. Otherwise the statuses are folded from None
        /// with bitwise OR, and every field is attempted even after an earlier field failed.
        /// </summary>
        private async Task<FieldWriteStatus> InsertFieldsAsync(FormStep formStep, double totalFields)
        {
            var fieldWriteStatus = FieldWriteStatus.None;

            if (formStep.Fields.Count == 0)
                return FieldWriteStatus.SaveSuccessful;

            foreach (var field in formStep.Fields)
            {
                fieldWriteStatus = await ProcessFieldAsync(formStep, field, totalFields, fieldWriteStatus);
            }

            return fieldWriteStatus;
        }

        /// <summary>
        /// Only fields that appear in the page are written. A field that never loads can only add
        /// flags through HandleNotLoadedField.
        /// </summary>
        private async Task<FieldWriteStatus> ProcessFieldAsync(FormStep formStep, FormField field, double totalFields, FieldWriteStatus currentStatus)
        {
            bool isFieldLoaded = await WaitForFieldToLoadAsync(formStep, field);

            if (isFieldLoaded)
            {
                currentStatus = await HandleLoadedFieldAsync(formStep, field, totalFields, currentStatus);
            }
            else
            {
                currentStatus = HandleNotLoadedField(field, currentStatus);
            }

            return currentStatus;
        }

        /// <summary>
        /// The custom message, when set, stays visible only while this field is being written. The
        /// result of the error check here is not used, and progress is reported by the field's ID,
        /// whether the write succeeded or failed.
        /// </summary>
        private async Task<FieldWriteStatus> HandleLoadedFieldAsync(FormStep formStep, FormField field, double totalFields, FieldWriteStatus currentStatus)
        {
            if (!string.IsNullOrEmpty(field.MessageAfterInsertError))
                await ShowCustomMessageAfterInsertError(field.MessageAfterInsertError);

            bool isValueInserted = await InsertFieldValueAsync(formStep, field);

            if (isValueInserted)
            {
                currentStatus |= FieldWriteStatus.Loaded | FieldWriteStatus.SaveSuccessful;
            }
            else
            {
                currentStatus |= FieldWriteStatus.Loaded | FieldWriteStatus.SaveFailed;
            }

            if (!string.IsNullOrEmpty(field.MessageAfterInsertError))
                await HideCustomMessageAfterInsertError();

            await HandleFieldTooltipAsync(field);

            // Sprawdzenie błędów
            await webViewTools.CheckForErrors();

            ShowProgress(field.ID, totalFields);

            return currentStatus;
        }

        /// <summary>
        /// A field with InsertAttempts of 0 that did not load leaves the status unchanged. With one
        /// or more attempts, it adds NotLoaded and SaveFailed, which ShouldClickNextButtonAsync
        /// evaluates.
        /// </summary>
        private FieldWriteStatus HandleNotLoadedField(FormField field, FieldWriteStatus currentStatus)
        {
            if (field.InsertAttempts > 0)
            {
                currentStatus |= FieldWriteStatus.NotLoaded | FieldWriteStatus.SaveFailed;
            }

            return currentStatus;
        }

        private async Task HandleFieldTooltipAsync(FormField field)
        {
            if (field.Tooltip is not null)
                await webViewTools.AddTooltipToField(field.Tooltip, field.FieldName, field.Attribute);
        }


        /// <summary>
        /// The first error on a step asks for a repeat and marks it as repeated. A second error
        /// hands control to the user and stops repeating.
        /// </summary>
        private async Task<(bool shouldRepeat, bool hasRepeated)> HandleErrorsAsync(FormStep formStep, bool hasRepeated)
        {
            if (hasRepeated)
            {
                await ShowErrorMessageAsync();
                return (false, false);
            }

            return (true, true);
        }

        /// <summary>
        /// There is no time limit. Execution waits here, checking once per second, until
        /// CheckForErrors reports that the page has no errors, and only then removes the banner.
        /// </summary>
        private async Task ShowErrorMessageAsync()
        {
            await webViewTools.AddErrorMessage("Wystąpił błąd walidacji danych na formularzu. Proszę popraw dane ręcznie. Po wprowadzeniu poprawnych danych program samodzielnie wznowi swoje działanie. Proszę nie klikać przycisku \"Następny krok\".");
            ShowBrowser(false);

            while (await webViewTools.CheckForErrors())
            {
                await Task.Delay(1000);
            }

            await webViewTools.HideTopMessage();
        }

        private async Task HideCustomMessageAfterInsertError()
        {
            await webViewTools.HideTopMessage();
        }

        /// <summary>
        /// The browser is shown so the user can see the message while the field is being written.
        /// </summary>
        private async Task ShowCustomMessageAfterInsertError(string message)
        {
            await webViewTools.AddErrorMessage(message);
            ShowBrowser(false);
        }

        /// <summary>
        /// The user submits the last step. The injected listener posts "sendButtonClicked", which
        /// WebView_WebMessageReceived routes to OnSendButtonClicked. The listener is added only
        /// when both the button name and its attribute are set and the button appears.
        /// </summary>
        private async Task HandleLastStepAsync(SessionModel? sessionInfo, FormStep formStep)
        {
            ShowBrowser(false);
            _token = sessionInfo.AccessToken;

            if (!String.IsNullOrEmpty(formStep.NextButton) && !String.IsNullOrEmpty(formStep.ButtonAttribute))
            {
                var result = await webViewTools.WaitForDynamicDiv(formStep.ButtonAttribute, formStep.NextButton, 0);
                if (result)
                {
                    await webViewTools.AddClickListener(formStep.NextButton, formStep.ButtonAttribute, "sendButtonClicked");
                }
            }
        }

        /// <summary>
        /// These three values are what ProgressForm_FormClosed uses to tell a finished fill-in from
        /// an interrupted one.
        /// </summary>
        private void FinalizeProcess(SessionModel? sessionInfo)
        {
            getUpo = true;
            _token = sessionInfo.AccessToken;
            isEnd = true;
        }

        /// <summary>
        /// The listener is attached only if the consent modal's send button appears. Its message
        /// leads to OnSendECorrespondenceButtonClicked.
        /// </summary>
        private async Task AddListenerForECorrespondence()
        {
            var result = await webViewTools.WaitForDynamicDiv("data-testid", "notifications-agreement__send-button", 0);
            if (result)
            {
                await webViewTools.AddClickListener("notifications-agreement__send-button", "data-testid", "sendECorespondenceButtonClicked");
            }
        }

        /// <summary>
        /// The eForm variant takes no attempt count. Only the other variant receives
        /// InsertAttempts.
        /// </summary>
        private async Task<bool> WaitForFieldToLoadAsync(FormStep formStep, FormField field)
        {
            if (formStep.IsEForm == true)
            {
                return await _webViewTools.WaitForDynamicDivEForm(field.Attribute, field.FieldName);
            }
            else
            {
                return await _webViewTools.WaitForDynamicDiv(field.Attribute, field.FieldName, field.InsertAttempts);
            }
        }

        /// <summary>
        /// The method dispatches on field type and on the eForm flag, and returns whether the write
        /// succeeded. Most types send Value upper-cased. Radio uses only the attribute and the
        /// name, and InputBySelector passes Value unchanged together with its reload, Enter and
        /// event options. The year button has no eForm variant, so it returns false there, as any
        /// unknown type does.
        /// </summary>
        private async Task<bool> InsertFieldValueAsync(FormStep formStep, FormField field)
        {
            switch (field.Type)
            {
                case FieldType.Text:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.SetValueInDynamicInputEForm(field.FieldName, field.Value.ToUpper());
                    }
                    else
                    {
                        return await _webViewTools.SetValueInDynamicInput(field.FieldName, field.Value.ToUpper());
                    }
                case FieldType.Date:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.SetDateValueEForm(field.FieldName, field.Value.ToUpper(), field.Attribute);
                    }
                    else
                    {
                        return await _webViewTools.SetDateValue(field.FieldName, field.Value.ToUpper(), field.Attribute);
                    }

                case FieldType.Radio:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.ClickOnRadioButtonEForm(field.Attribute, field.FieldName);
                    }
                    else
                    {
                        return await _webViewTools.ClickOnRadioButton(field.Attribute, field.FieldName);
                    }

                case FieldType.ListBox:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.SetValueInDynamicInputListBoxEForm(field.FieldName, field.Value.ToUpper());
                    }
                    else
                    {
                        return await _webViewTools.SetValueInDynamicInputListBox(field.FieldName, field.Value.ToUpper());
                    }

                case FieldType.Pit11EDeclarationYearButton:
                    if (formStep.IsEForm != true)
                    {
                        return await _webViewTools.Pit11EDeclarationYearButton(field.Value.ToUpper());
                    }
                    else
                    {
                        return false;
                    }

                case FieldType.TextArea:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.SetValueInTextarea(field.FieldName, field.Value.ToUpper(), field.Attribute, false);
                    }
                    else
                    {
                        return await _webViewTools.SetValueInTextarea(field.FieldName, field.Value.ToUpper(), field.Attribute);
                    }

                case FieldType.FieldsetCheckBox:
                    if (formStep.IsEForm == true)
                    {
                        return await _webViewTools.SetValueInFieldsetCheckboxByLabels(field.FieldName, field.Attribute, field.FieldsetCheckBoxes, true);
                    }
                    else
                    {
                        return await _webViewTools.SetValueInFieldsetCheckboxByLabels(field.FieldName, field.Attribute, field.FieldsetCheckBoxes);
                    }

                case FieldType.InputBySelector:
                    return await webViewTools.SetInputBySelector(field.FieldName, field.Value, field.WaitForSelectorReload, field.PressEnter, field.TriggerEvent);

                default:
                    return false;
            }
        }

        /// <summary>
        /// No click happens for the last step, for a status of None, when IsSaveFailed holds but
        /// IsSaveFailedAndNotLoaded does not, for the step whose number equals the step count, or
        /// when both button and attribute are empty. Example: a step whose fields all failed to
        /// load with InsertAttempts 0 stays at None and does not advance. Otherwise the method
        /// waits for the button, with "data-testid" as the default attribute.
        /// </summary>
        private async Task<bool> ShouldClickNextButtonAsync(FormStep formStep, FieldWriteStatus fieldWriteStatus, int stepsCount)
        {
            if (formStep.IsLastStep is true ||
                fieldWriteStatus.IsNone() ||
                (!fieldWriteStatus.IsSaveFailedAndNotLoaded() && fieldWriteStatus.IsSaveFailed()) ||
                formStep.StepNumber == stepsCount ||
                (String.IsNullOrEmpty(formStep.NextButton) && String.IsNullOrEmpty(formStep.ButtonAttribute)))
            {
                return false;
            }

            if (formStep.IsEForm == true)
            {
                return await _webViewTools.WaitForDynamicDivEForm(formStep.ButtonAttribute ?? "data-testid", formStep.NextButton);
            }
            else
            {
                return await _webViewTools.WaitForDynamicDiv(formStep.ButtonAttribute ?? "data-testid", formStep.NextButton, 0);
            }
        }

        /// <summary>
        /// The 500 ms pause comes before the click. A missing ButtonAttribute falls back to
        /// "data-testid", as in ShouldClickNextButtonAsync.
        /// </summary>
        private async Task ClickNextButtonAsync(FormStep formStep)
        {
            await Task.Delay(500);
            if (formStep.IsEForm == true)
            {
                if (formStep.ButtonAttribute is not null)
                {
                    await _webViewTools.ClickDynamicButtonEForm(formStep.NextButton, formStep.ButtonAttribute);
                }
                else
                {
                    await _webViewTools.ClickDynamicButtonEForm(formStep.NextButton, "data-testid");
                }
            }
            else
            {
                if (formStep.ButtonAttribute is not null)
                {
                    await _webViewTools.ClickDynamicButton(formStep.NextButton, formStep.ButtonAttribute);
                }
                else
                {
                    await _webViewTools.ClickDynamicButton(formStep.NextButton, "data-testid");
                }
            }
        }

        /// <summary>
        /// The script is injected on every logged-in navigation, because a script run through
        /// ExecuteScriptAsync applies only to the current document.
        /// </summary>
        private async void LoadJsScript()
        {
            if (webView != null)
            {
                await webView.ExecuteScriptAsync(EmbeddedResourceReader.ReadEmbeddedResource("solvetra.projects.eTaxOffice.ETaxScripts.js"));
            }
        }

        /// <summary>
        /// The method requests a single document per call (pageSize 1) and keeps it only if it was
        /// submitted within 30 minutes after _startDate, has the received status and has a
        /// non-empty externalDocumentId. It retries up to 300 times, 1 s apart, which is about 5
        /// minutes plus request time. The result is the serialized EusResponse, or the error text
        /// if an exception occurs.
        /// </summary>
        private async Task<string> GetUPOAsync(string token, bool closeApp = true)
        {
            string result = string.Empty;
            if (closeApp)
            {
                _isWaitingForUpo = true;
            }
            else
            {
                _isWaitingForUpo = false;
            }

            try
            {
                int attempt = 0;
                var upoStatus = (docId: string.Empty, externalDocumentId: string.Empty, docType: string.Empty);
                while (attempt < 300 && string.IsNullOrEmpty(upoStatus.externalDocumentId))
                {
                    // A failed request makes SendRequestAsync return an empty string, which
                    // deserializes to null. The ?. then gives a null item, and that attempt simply
                    // counts as a miss.
                    var item = JsonConvert.DeserializeObject<JArray>(await SendRequestAsync(HttpMethod.Post, "https://eurzad.datahub.mf.gov.pl/v1/document/documents", token, """
                                {
                                    "filter": {},
                                    "pagingOptions": {
                                        "pageSize": 1,
                                        "pageNumber": 1
                                    },
                                    "sortingOptions": {
                                        "sortBy": 2,
                                        "sortDirection": 2
                                    }
                            }
                            """))?.FirstOrDefault(item =>
                            {
                                var submitDate = (DateTime)item["submitDate"];
                                return submitDate >= _startDate
                                    && submitDate <= _startDate.AddMinutes(30)
                                    && item["statusMessage"].ToString().Contains("Document_Status_DocumentReceived")
                                    && item["externalDocumentId"] != null
                                    && !string.IsNullOrEmpty(item["externalDocumentId"].ToString());
                            });

                    if (item != null)
                    {
                        upoStatus.externalDocumentId = (string)item["externalDocumentId"]!;
                        upoStatus.docType = (string)item["docType"]!;
                        upoStatus.docId = (string)item["docId"]!;
                    }
                    else
                    {
                        await Task.Delay(1000);
                        attempt++;
                    }
                }
                EusResponse eusResponse = new()
                {
                    upoId = upoStatus.externalDocumentId
                };
                // A 32-character externalDocumentId is used directly as upoId. Any other length,
                // or an empty id, triggers a fetch of the UPO XML by docId and docType, provided
                // docId is known. After all 300 misses, docId is still empty, so only the message
                // is set.
                if (string.IsNullOrEmpty(upoStatus.externalDocumentId) || upoStatus.externalDocumentId.Length != 32)
                {
                    if (!string.IsNullOrEmpty(upoStatus.docId))
                    {
                        var upoXml = await SendRequestAsync(HttpMethod.Get, $"https://eurzad.datahub.mf.gov.pl/v1/document/xml/upo?documentId={upoStatus.docId}&type={upoStatus.docType}", token);
                        if (string.IsNullOrEmpty(upoXml))
                        {
                            eusResponse.message = "Wysłano, ale nie udało się pobrać UPO. Aby pobrać potwierdzenie odbioru przejdź na stronę e-Urzędu Skarbowego.";
                        }
                        else
                        {
                            eusResponse.upoXml = upoXml;
                        }
                    }
                    else
                    {
                        eusResponse.message = "Wysłano, ale nie udało się pobrać UPO. Aby pobrać potwierdzenie odbioru przejdź na stronę e-Urzędu Skarbowego.";
                    }
                }
                result = JsonConvert.SerializeObject(eusResponse);
            }
            catch (Exception ex)
            {
                result = $"Wystąpił błąd: {ex.Message}";
            }
            finally
            {
                await webView.ExecuteScriptAsync("calviTro.hideLoadingMessage();");
                _isWaitingForUpo = false;
                if (closeApp)
                {
                    ThreadAbortFunction(0, result);
                }
            }

            return result;
        }

        /// <summary>
        /// A new HttpClient with the bearer token is created for each call. POST sends payload as a
        /// UTF-8 JSON body, GET sends no body, and any other method returns an empty string. A
        /// non-success status or any exception also yields an empty string, so callers cannot tell
        /// a failure from an empty response.
        /// </summary>
        private async Task<String> SendRequestAsync(HttpMethod httpMethod, string endpoint, string token, string? payload = null)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                HttpResponseMessage? response = null;
                try
                {
                    if (httpMethod == HttpMethod.Post)
                    {
                        var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                        response = await client.PostAsync(endpoint, content);
                    }
                    else if (httpMethod == HttpMethod.Get)
                    {
                        response = await client.GetAsync(endpoint);
                    }

                    if (response != null)
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (Exception)
                {
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// The 1 s delay lets the page render the modal first. ExecuteScriptAsync returns the JSON
        /// encoding of the script's result, so a true boolean arrives as the text "true".
        /// </summary>
        private async Task<Boolean> CheckECorrespondence()
        {
            await Task.Delay(1000);

            string script = @"
                (function() {
                    const element = document.querySelector('div[data-testid=""e-deliveries-no-consent-modal""]');
                    return element !== null;
                })();
            ";

            var response = await webView.ExecuteScriptAsync(script);

            return response == "true";
        }

    }
}
