/*
 * Drives a WebView2 window that logs in, optionally switches to an organization context, opens the
 * form URL and fills the FormModel steps. Every completed navigation goes through
 * OnNavigationCompleted, which, once the session reports a login, changes context, moves to the
 * form, or runs the ordered steps. Each step inserts its fields, clicks, retries once on
 * validation errors and may press the next button. Subclasses supply the session manager and the
 * first-step, last-step and final actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Microsoft.Web.WebView2.Core;

namespace solvetra.projects.eTaxOffice
{
    /**
     * Description: Form filling engine of the portals' forms (FormModel), taken from FormAutofiller;
     * the portal-specific parts are left to the subclasses (ETaxNew, Ceidg)
     */
    internal abstract class BaseFormAutofiller : WebviewProgressForm, IProject
    {
        /// <summary>
        /// Matched with Contains, so any URL that includes this text counts as the landing page.
        /// </summary>
        private const string LoggedInUrl = "https://urzadskarbowy.gov.pl/?code";
        /// <summary>
        /// Taken once from the abstract SessionManager in InitializeComponent, before the
        /// navigation handler that reads it is attached.
        /// </summary>
        private BaseSessionManager<SessionModel> _sessionManager;
        private WebViewTools _webViewTools;

        protected FormAutoFillerParser Params { get; }
        /// <summary>
        /// Set once the form URL has been requested from the landing page, so later landings there
        /// do not navigate again.
        /// </summary>
        protected bool IsProcessing { get; set; }
        protected DateTime StartDate { get; }

        protected abstract string ChangeContextSourceUrl { get; }
        protected abstract bool ShowBrowserDuringProcess { get; }
        protected abstract BaseSessionManager<SessionModel> SessionManager { get; }
        protected abstract Task InitializeFirstStepAsync(SessionModel sessionInfo);
        protected abstract Task HandleLastStepAsync(SessionModel sessionInfo, FormStep formStep);
        protected abstract void FinalizeProcess(SessionModel sessionInfo);
        protected abstract void OnWebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e);

        protected BaseFormAutofiller(FormAutoFillerParser param, int timeOut) : base(timeOut)
        {
            Params = param;
            StartDate = DateTime.Now.ToUniversalTime();

            // ChangeContextSourceUrl is read during base construction, before the subclass
            // constructor body runs; a null or empty value, or ChangeContext false, starts at
            // Model.FormUrl.
            if (Params.ChangeContext && !string.IsNullOrEmpty(ChangeContextSourceUrl))
            {
                sourceUrl = ChangeContextSourceUrl;
            }
            else
            {
                sourceUrl = Params.Model.FormUrl;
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
            this.Title = Params.Model.Title;

            return base.Start();
        }

        /// <summary>
        /// async void, so the caller continues at the first await; the session manager and tools
        /// are set up before the handlers are attached, so the first NavigationCompleted finds them
        /// ready.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();

            await this.initWebview();

            new StandardLogin(this, Params, null).HandleLoginSteps();

            _sessionManager = SessionManager;
            _webViewTools = new WebViewTools(webView, this);

            webView2.CoreWebView2.WebMessageReceived += OnWebViewWebMessageReceived;
            webView2.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            HideBrowser();
        }

        protected virtual async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string url = webView2.CoreWebView2.Source;

            var sessionInfo = await _sessionManager.GetSessionInfoAsync();
            if (!sessionInfo.IsLogged)
            {
                return;
            }

            // LoadJsScript is async void and not awaited, so the script can still be running while
            // the following lines run.
            LoadJsScript();
            if (Params.Model.FormSteps.Any() && !ShowBrowserDuringProcess)
            {
                HideBrowser();
            }
            await webViewTools.HideBackButton();

            // Three cases: the landing page with a pending context change, the landing page ready
            // to open the form, or the form page itself; any other URL does nothing more.
            if (url.Contains(LoggedInUrl))
            {
                if (Params.ChangeContext)
                {
                    // If the change fails the flag stays set, and the next landing-page navigation
                    // tries again.
                    if (await _sessionManager.ChangeContext(Params.Model.OrganizationNip))
                    {
                        await _webViewTools.ClickOnUlElement(Params.Model.OrganizationNip);
                        // Clearing the flag lets the next landing-page navigation take the else
                        // branch and open the form.
                        Params.ChangeContext = false;
                    }
                }
                else if (!IsProcessing)
                {
                    IsProcessing = true;
                    webView.Navigate(Params.Model.FormUrl);
                }
            }
            else if (url.Contains(Params.Model.FormUrl))
            {
                // Every completed navigation whose URL contains FormUrl starts a run of the steps.
                await ProcessFormStepsAsync(sessionInfo);
            }
        }

        private async Task ProcessFormStepsAsync(SessionModel sessionInfo)
        {
            // Steps run in StepNumber order; totalFields counts the fields of all steps and is the
            // denominator of the progress percentage.
            List<FormStep> formSteps = Params.Model.FormSteps.OrderBy(x => x.StepNumber).ToList();
            double totalFields = formSteps.Sum(step => step.Fields.Count);

            for (int i = 0; i < formSteps.Count; i++)
            {
                var formStep = formSteps[i];

                // When the IfElementExist selector is found, the step numbered
                // IfElementExistNextStep runs instead and the loop continues after it. Example:
                // steps 1 to 4 at indexes 0 to 3, step 1 jumps to 3, so i becomes 2, step 3 runs,
                // then step 4; step 2 is skipped. An unknown target keeps the current step.
                if (!string.IsNullOrEmpty(formStep.IfElementExist) && await webViewTools.ElementExist(formStep.IfElementExist))
                {
                    formStep = formSteps.FirstOrDefault(step => step.StepNumber == formStep.IfElementExistNextStep) ?? formStep;
                    i = formSteps.IndexOf(formStep);
                }

                if (formStep.SleepTime > 0)
                {
                    await Task.Delay(formStep.SleepTime);
                }

                if (!string.IsNullOrEmpty(formStep.WaitForElement))
                {
                    await webViewTools.WaitForElementBySelector(formStep.WaitForElement);
                }

                // Checked after a possible jump, so the first-step action runs only when index 0
                // is the step actually processed.
                if (i == 0)
                {
                    await InitializeFirstStepAsync(sessionInfo);
                }

                await ProcessFormStepAsync(formStep, totalFields, formSteps.Count);

                if (formStep.MessageOnTop is not null)
                    await webViewTools.AddTopMessageOnPage(formStep.MessageOnTop);

                // Only an explicit true triggers the last-step handler, and the loop still goes on
                // to any later steps.
                if (formStep.IsLastStep is true)
                {
                    await HandleLastStepAsync(sessionInfo, formStep);
                }
            }

            if (formSteps.Count > 0)
            {
                FinalizeProcess(sessionInfo);
            }
        }

        // Pola kroku, kliknięcia po nich, a przy błędach walidacji jedno powtórzenie, potem poprawa przez użytkownika
        private async Task ProcessFormStepAsync(FormStep formStep, double totalFields, int stepsCount)
        {
            // hasRepeated limits the automatic retry to one: a first validation error reruns the
            // whole step, fields and clicks, and a second hands over to the user.
            var hasRepeated = false;
            bool repeatStep;

            do
            {
                repeatStep = false;
                var result = await InsertFieldsAsync(formStep, totalFields);

                if (!string.IsNullOrEmpty(formStep.ClickOnSelector))
                {
                    await webViewTools.clickElementByRawSelector(formStep.ClickOnSelector);
                }

                if (!string.IsNullOrEmpty(formStep.ClickByText))
                {
                    await webViewTools.clickByText(formStep.ClickByText);
                }

                if (await webViewTools.CheckForErrors())
                {
                    // After ShowErrorMessageAsync returns, the loop ends without this method
                    // clicking the next button.
                    if (hasRepeated)
                    {
                        await ShowErrorMessageAsync();
                    }
                    else
                    {
                        hasRepeated = true;
                        repeatStep = true;
                    }
                }
                else
                {
                    HideBrowser();
                    // result holds the statuses of this pass only, so a retried step is judged on
                    // its last pass.
                    if (await ShouldClickNextButtonAsync(formStep, result, stepsCount))
                    {
                        await ClickNextButtonAsync(formStep);
                    }
                }

            } while (repeatStep);

            HideBrowser();
        }

        private void ShowProgress(int fieldNumber, double totalFields)
        {
            // Field ID 3 of 8 gives 37.5, which Math.Round rounds to even, 38; ID 8 of 8 gives 100
            // and the completion message. Steps without fields never call this, so a zero
            // totalFields never reaches the division.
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

        private async Task<FieldWriteStatus> InsertFieldsAsync(FormStep formStep, double totalFields)
        {
            // Statuses of all fields are OR-ed: one field saved and one missing with
            // InsertAttempts above 0 give Loaded | SaveSuccessful | NotLoaded | SaveFailed. A
            // missing field with InsertAttempts 0 adds nothing, so a step of only such fields
            // returns None.
            var fieldWriteStatus = FieldWriteStatus.None;

            // A step with no fields counts as saved, so it can still go on to its next button.
            if (formStep.Fields.Count == 0)
                return FieldWriteStatus.SaveSuccessful;

            foreach (var field in formStep.Fields)
            {
                if (await WaitForFieldToLoadAsync(formStep, field))
                {
                    fieldWriteStatus |= FieldWriteStatus.Loaded |
                        (await InsertLoadedFieldAsync(formStep, field, totalFields) ? FieldWriteStatus.SaveSuccessful : FieldWriteStatus.SaveFailed);
                }
                else if (field.InsertAttempts > 0)
                {
                    fieldWriteStatus |= FieldWriteStatus.NotLoaded | FieldWriteStatus.SaveFailed;
                }
            }

            return fieldWriteStatus;
        }

        private async Task<bool> InsertLoadedFieldAsync(FormStep formStep, FormField field, double totalFields)
        {
            // A field with its own error message has that message and the browser shown before the
            // insert, and the message is hidden again right after.
            if (!string.IsNullOrEmpty(field.MessageAfterInsertError))
            {
                await webViewTools.AddErrorMessage(field.MessageAfterInsertError);
                ShowBrowser(false);
            }

            bool isValueInserted = await InsertFieldValueAsync(formStep, field);

            if (!string.IsNullOrEmpty(field.MessageAfterInsertError))
                await webViewTools.HideTopMessage();

            if (field.Tooltip is not null)
                await webViewTools.AddTooltipToField(field.Tooltip, field.FieldName, field.Attribute);

            if (field.DelayAfterChange > 0)
                await Task.Delay(field.DelayAfterChange);

            // Progress uses the ID given by AssignFieldIDs during parsing, not the field's
            // position within the step.
            ShowProgress(field.ID, totalFields);

            return isValueInserted;
        }

        private async Task ShowErrorMessageAsync()
        {
            await webViewTools.AddErrorMessage("Wystąpił błąd walidacji danych na formularzu. Proszę popraw dane ręcznie. Po wprowadzeniu poprawnych danych program samodzielnie wznowi swoje działanie. Proszę nie klikać przycisku \"Następny krok\".");
            ShowBrowser(false);

            // Polls once a second, with no time limit, until the page reports no errors.
            while (await webViewTools.CheckForErrors())
            {
                await Task.Delay(1000);
            }

            await webViewTools.HideTopMessage();
        }

        private async Task<bool> WaitForFieldToLoadAsync(FormStep formStep, FormField field)
        {
            // eForm steps use a wait without an attempt count; other steps pass InsertAttempts.
            if (formStep.IsEForm == true)
            {
                return await _webViewTools.WaitForDynamicDivEForm(field.Attribute, field.FieldName);
            }
            else
            {
                return await _webViewTools.WaitForDynamicDiv(field.Attribute, field.FieldName, field.InsertAttempts);
            }
        }

        private async Task<bool> InsertFieldValueAsync(FormStep formStep, FormField field)
        {
            bool isEForm = formStep.IsEForm == true;
            // Uppercasing is null-safe; InputBySelector below uses the raw Value and ignores
            // UpperCaseValue.
            string value = field.UpperCaseValue ? field.Value?.ToUpper() : field.Value;

            switch (field.Type)
            {
                case FieldType.Text:
                    return isEForm
                        ? await _webViewTools.SetValueInDynamicInputEForm(field.FieldName, value)
                        : await _webViewTools.SetValueInDynamicInput(field.FieldName, value);
                case FieldType.Date:
                    return isEForm
                        ? await _webViewTools.SetDateValueEForm(field.FieldName, value, field.Attribute)
                        : await _webViewTools.SetDateValue(field.FieldName, value, field.Attribute);
                case FieldType.Radio:
                    return isEForm
                        ? await _webViewTools.ClickOnRadioButtonEForm(field.Attribute, field.FieldName)
                        : await _webViewTools.ClickOnRadioButton(field.Attribute, field.FieldName);
                case FieldType.ListBox:
                    return isEForm
                        ? await _webViewTools.SetValueInDynamicInputListBoxEForm(field.FieldName, value)
                        : await _webViewTools.SetValueInDynamicInputListBox(field.FieldName, value);
                case FieldType.Pit11EDeclarationYearButton:
                    // On an eForm step this returns false without touching the page.
                    return !isEForm && await _webViewTools.Pit11EDeclarationYearButton(value);
                case FieldType.TextArea:
                    return await _webViewTools.SetValueInTextarea(field.FieldName, value, field.Attribute, isEForm, field.UpperCaseValue);
                case FieldType.FieldsetCheckBox:
                    return await _webViewTools.SetValueInFieldsetCheckboxByLabels(field.FieldName, field.Attribute, field.FieldsetCheckBoxes, isEForm);
                case FieldType.InputBySelector:
                    return await _webViewTools.SetInputBySelector(field.FieldName, field.Value, field.WaitForSelectorReload, field.PressEnter, field.TriggerEvent);
                case FieldType.Input:
                    return await _webViewTools.SetValueInInput(field.FieldName, field.Attribute, value, isEForm);
                case FieldType.Select:
                    // Attribute name and FieldName country give the selector [name="country"].
                    return await _webViewTools.SetSelectOption($"[{field.Attribute}=\"{field.FieldName}\"]", value);
                case FieldType.PkdInput:
                    return await _webViewTools.SetPkdInput(value);
                default:
                    // An unknown type counts as a failed save.
                    return false;
            }
        }

        private async Task<bool> ShouldClickNextButtonAsync(FormStep formStep, FieldWriteStatus fieldWriteStatus, int stepsCount)
        {
            // There is no next button when the step is last by flag or by StepNumber equal to the
            // step count (step 4 of 4), when nothing was written, when a save failed while
            // IsSaveFailedAndNotLoaded is false, or when neither NextButton nor ButtonAttribute is
            // set.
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
                // The button must be present before it is clicked; a missing ButtonAttribute means
                // data-testid.
                return await _webViewTools.WaitForDynamicDivEForm(formStep.ButtonAttribute ?? "data-testid", formStep.NextButton);
            }
            else
            {
                return await _webViewTools.WaitForDynamicDiv(formStep.ButtonAttribute ?? "data-testid", formStep.NextButton, 0);
            }
        }

        private async Task ClickNextButtonAsync(FormStep formStep)
        {
            await Task.Delay(500);
            var attribute = formStep.ButtonAttribute ?? "data-testid";

            // IsDirectlyClick takes precedence over IsEForm.
            if (formStep.IsDirectlyClick == true)
            {
                await _webViewTools.ClickDirectlyButton(attribute, formStep.NextButton);
            }
            else if (formStep.IsEForm == true)
            {
                await _webViewTools.ClickDynamicButtonEForm(formStep.NextButton, attribute);
            }
            else
            {
                await _webViewTools.ClickDynamicButton(formStep.NextButton, attribute);
            }
        }

        private async void LoadJsScript()
        {
            if (webView != null)
            {
                // The script is looked up by its full manifest name, then read and executed anew
                // on each call.
                await webView.ExecuteScriptAsync(EmbeddedResourceReader.ReadEmbeddedResource("solvetra.projects.eTaxOffice.ETaxScripts.js"));
            }
        }
    }
}
