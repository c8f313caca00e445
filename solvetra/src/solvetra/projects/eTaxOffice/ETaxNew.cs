/*
 * Fills a tax-office web form inside a WebView2 browser through the base autofiller, then fetches
 * the UPO of the submitted document from the document API. The base class calls the step hooks.
 * Click listeners injected by HandleLastStepAsync and AddListenerForECorrespondence send web
 * messages back through OnWebViewWebMessageReceived. A send click runs a duplicate check and then
 * GetUPOAsync, which polls the document list with the stored bearer token, downloads the XML and
 * ends the run through ThreadAbortFunction. _token, getUpo, _isWaitingForUpo and the inherited
 * isEnd decide which result ProgressForm_FormClosed writes.
 */
using solvetra.classes;
using solvetra.classes.WelteTix;
using solvetra.classes.Models;
using solvetra.classes.ParamsParser;
using solvetra.Managers;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace solvetra.projects.eTaxOffice
{
    internal class ETaxNew : BaseFormAutofiller
    {
        /// <summary>
        /// Bearer token copied from the session by each step hook and passed to every API request
        /// in GetUPOAsync.
        /// </summary>
        private string _token;
        /// <summary>
        /// Set only by FinalizeProcess; together with isEnd it picks the first two branches of the
        /// close handler.
        /// </summary>
        private bool getUpo;
        /// <summary>
        /// True only while GetUPOAsync polls with closeApp set. If the window closes during that
        /// time, the result is "sent without UPO" with code 200.
        /// </summary>
        private bool _isWaitingForUpo;

        public ETaxNew(FormAutoFillerParser param, int timeOut) : base(param, timeOut) { }

        protected override string ChangeContextSourceUrl => "https://urzadskarbowy.gov.pl/services";
        protected override bool ShowBrowserDuringProcess => false;

        /// <summary>
        /// Each read builds a new ETaxSessionManager for the current webView and form URL.
        /// </summary>
        protected override BaseSessionManager<SessionModel> SessionManager => new ETaxSessionManager(this.webView, Params.Model.FormUrl);

        protected override async Task InitializeFirstStepAsync(SessionModel sessionInfo)
        {
            // The token is stored and the consent send button wired only when the consent modal is
            // present. Otherwise this step does nothing.
            if (await CheckECorrespondence())
            {
                _token = sessionInfo.AccessToken;
                await AddListenerForECorrespondence();
                ShowBrowser(false);
            }
        }

        protected override void FinalizeProcess(SessionModel sessionInfo)
        {
            getUpo = true;
            this._token = sessionInfo.AccessToken;
            this.isEnd = true;
        }

        protected override async Task HandleLastStepAsync(SessionModel sessionInfo, FormStep formStep)
        {
            ShowBrowser(false);
            this._token = sessionInfo.AccessToken;

            // The listener is attached only when both the button value and its attribute are
            // configured. A click then posts sendButtonClicked, which leads to
            // OnSendButtonClicked.
            if (!string.IsNullOrEmpty(formStep.NextButton) && !string.IsNullOrEmpty(formStep.ButtonAttribute))
            {
                if (await webViewTools.WaitForDynamicDiv(formStep.ButtonAttribute, formStep.NextButton, 0))
                {
                    await webViewTools.AddClickListener(elementId: formStep.NextButton, attribute: formStep.ButtonAttribute, message: "sendButtonClicked");
                }
            }
        }

        protected override void OnWebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Both checks are independent, and any other message is ignored.
            string message = e.TryGetWebMessageAsString();
            if (message == "sendButtonClicked")
                OnSendButtonClicked();
            if (message == "sendECorespondenceButtonClicked")
                OnSendECorrespondenceButtonClicked();
        }

        protected override async void ProgressForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Branch order matters because the first match wins. For example, with isEnd true and
            // getUpo false the run ends with OK, ahead of the UPO-wait and user-closing cases.
            if (isEnd && getUpo && !string.IsNullOrEmpty(this._token))
            {
                LogWriter.ResultFile("Operacja została przerwana przez użytkownika w momencie akceptacji wysłania deklaracji.", true, 100);
            }
            else if(isEnd && !getUpo)
            {
                ThreadAbortFunction(0, "OK");
            }
            else if (_isWaitingForUpo)
            {
                LogWriter.ResultFile("Wysłano, ale nie udało się pobrać UPO.", true, resultCode: 200);
            }
            else if (e.CloseReason == CloseReason.UserClosing)
            {
                LogWriter.ResultFile("Operacja została przerwana przez użytkownika (1)", true, resultCode: 100);
            }
            else
            {
                ThreadAbortFunction(0, "OK");
            }
        }

        async Task<bool> CheckECorrespondence()
        {
            // Waits one second before querying the DOM.
            await Task.Delay(1000);
            string code = @"
                (function() {
                    const element = document.querySelector('div[data-testid=""e-deliveries-no-consent-modal""]');
                    return element !== null;
                })();
            ";

            // ExecuteScriptAsync returns the script result serialized as JSON, so a found modal
            // comes back as the text true.
            return await webView.ExecuteScriptAsync(code) == "true";
        }

        async Task AddListenerForECorrespondence()
        {
            if (await webViewTools.WaitForDynamicDiv("data-testid", "notifications-agreement__send-button", 0))
            {
               await webViewTools.AddClickListener(elementId: "notifications-agreement__send-button", attribute: "data-testid", message: "sendECorespondenceButtonClicked");
            }
        }

        /// <summary>
        /// Runs as async void from the message handler, so its exceptions do not reach any caller.
        /// </summary>
        async void OnSendButtonClicked()
        {
            await webViewTools.ShowLoadingMessage("Nie zamykaj okna, trwa wczytywanie UPO...");   

            if(await IsDocumentAlreadyExists())
            {
                HideBrowser();
                MessageBox.Show("Identyczny dokument już został złożony. Należy poprawić dane w formularzu bądź użyć inny typ dokumentu.");
                LogWriter.ResultFile("Identyczny dokument już został złożony. Należy poprawić dane w formularzu bądź użyć inny typ dokumentu.", true, resultCode: 100);

            }
            else
            {
                await GetUPOAsync(_token);
            }
        }

        async void OnSendECorrespondenceButtonClicked()
        {
            // Passing false keeps the run alive. Only when the result lacks the error prefix set
            // by GetUPOAsync does it mark processing and reload the form URL.
            var upo = await GetUPOAsync(this._token, false);
            if (!upo.Contains("Wystąpił błąd:"))
            {
                IsProcessing = true;
                this.webView.Navigate(Params.Model.FormUrl);
            }
        }

        async Task<bool> IsDocumentAlreadyExists()
        {
            int elapsed = 0;
            bool result = false;
            // At most ten rounds of a one-tick wait plus a 500 ms delay, since elapsed grows by
            // 500 up to 5000. The first time the blocking modal's text class appears, it returns
            // true.
            while (elapsed < 5000)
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

        async Task<string> GetUPOAsync(string token, bool closeApp = true)
        {
            var upoSuccessMessage = string.Empty;
            // closeApp sets the waiting flag, which the close handler reads to report code 200.
            if (closeApp)
                _isWaitingForUpo = true;
            else
                _isWaitingForUpo = false;

            try
            {
                var attempt = 0;
                var maxAttempt = 300;
                var upoStatus = (DocId: string.Empty, DocType: string.Empty);
                // Up to 300 attempts with a one-second pause after each miss, so a missing
                // document is given up after roughly five minutes plus request time.
                while (attempt < maxAttempt && string.IsNullOrEmpty(upoStatus.DocId))
                {
                    //dokumenty zawsze są w kolejnosci od najnowszego, wiec bierzemy 1 z listy pasujący do kryteriow
                    var itemToken = JsonConvert.DeserializeObject<JArray>(await SendRequestAsync(HttpMethod.Post,
                        "https://eurzad.datahub.mf.gov.pl/v1/document/documents",
                        token,
                        @"{
                                    ""filter"": {},
                                    ""pagingOptions"": {
                                        ""pageSize"": 1,
                                        ""pageNumber"": 1
                                    },
                                    ""sortingOptions"": {
                                        ""sortBy"": 2,
                                        ""sortDirection"": 2
                                    }
                            }"))
                        ?.FirstOrDefault(item => {
                            // A document is accepted only if it was submitted between StartDate
                            // and StartDate plus 30 minutes and its status message contains the
                            // received marker. Because the page size is 1, only the newest
                            // document is tested on each attempt.
                            var submitDate = (DateTime)item["submitDate"];
                            return submitDate >= StartDate && submitDate <= StartDate.AddMinutes(30) &&
                                item["statusMessage"].ToString().Contains("Document_Status_DocumentReceived");
                        });
                    // A failed request yields an empty string from SendRequestAsync. That gives no
                    // matching item here, so the attempt is counted and retried.
                    if (itemToken != null)
                    {
                        upoStatus.DocId = (string)itemToken["docId"];
                        upoStatus.DocType = (string)itemToken["docType"];
                    }
                    else
                    {
                        await Task.Delay(1000);
                        attempt++;
                    }
                }
                if (!string.IsNullOrEmpty(upoStatus.DocId))
                {
                    var upoXml = await SendRequestAsync(HttpMethod.Get,
                        $"https://eurzad.datahub.mf.gov.pl/v1/document/xml/upo?documentId={upoStatus.DocId}&type=" + upoStatus.DocType,
                        token);
                    // An empty body means the download failed or returned nothing, and both cases
                    // report "sent without UPO".
                    if (string.IsNullOrEmpty(upoXml))
                        upoSuccessMessage = "Wysłano, ale nie udało się pobrać UPO";
                    else
                        upoSuccessMessage = upoXml;
                }
                else
                {
                    upoSuccessMessage = "Wysłano, ale nie udało się pobrać UPO";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of submitDate, becomes a message with the
                // error prefix that OnSendECorrespondenceButtonClicked checks.
                upoSuccessMessage = "Wystąpił błąd: " + ex.Message;
            }
            finally
            {
                // Hides the loading message and clears the waiting flag before ThreadAbortFunction
                // runs. This happens on success, on failure and on timeout alike.
                await webView.ExecuteScriptAsync("calviTro.hideLoadingMessage();");
                _isWaitingForUpo = false;
                if (closeApp) ThreadAbortFunction(0, upoSuccessMessage);
            }
            return upoSuccessMessage;
        }

        /// <summary>
        /// Creates one HttpClient per call and sends the token as a Bearer authorization header. It
        /// returns the response body, or an empty string for any method other than Post or Get, a
        /// non-success status, or any thrown exception, so callers cannot tell a failure from an
        /// empty body.
        /// </summary>
        private async Task<string> SendRequestAsync(HttpMethod httpMethod, string endpoint, string token, string payload = null)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                HttpResponseMessage response = null;
                try
                {
                    if (httpMethod == HttpMethod.Post)
                    {
                        var content = new StringContent(payload, Encoding.UTF8, "application/json");
                        response = await client.PostAsync(endpoint, content);
                    }
                    else if (httpMethod == HttpMethod.Get)
                    {
                        response = await client.GetAsync(endpoint);
                    }
                    if (response != null)
                    {
                        // A non-success status throws here and is caught below, leading to the
                        // empty-string return.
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
                return string.Empty;
            }
        }
    }
}
