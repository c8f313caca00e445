/*
 * Form autofiller set up to run hidden, with no change-context URL and a session manager built
 * fresh on every access from the web view and the form URL. When navigation lands on the site's
 * 404 page, the view goes back to the form URL before the base handler runs. The last step sets
 * isEnd and calls ShowBrowser(false), while the first step, finalization and web messages do
 * nothing.
 */
using System.Threading.Tasks;
using solvetra.classes.WelteTix;
using solvetra.classes.Models;
using solvetra.classes.ParamsParser;
using solvetra.Managers;
using solvetra.projects.eTaxOffice;
using Microsoft.Web.WebView2.Core;


namespace solvetra.projects
{
    class Ceidg : BaseFormAutofiller
    {
        public Ceidg(FormAutoFillerParser param, int timeOut) : base(param, timeOut)
        {
        }

        protected override string ChangeContextSourceUrl => "";

        protected override bool ShowBrowserDuringProcess => false;

        protected override BaseSessionManager<SessionModel> SessionManager => new CeidgSessionManager(webView, Params.Model.FormUrl);

        protected override void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
            if(webView2.CoreWebView2.Source == "https://www.biznes.gov.pl/pl/404")
			{
                webView.Navigate(Params.Model.FormUrl);
            }
            base.OnNavigationCompleted(sender, e);
		}

		protected override void FinalizeProcess(SessionModel sessionInfo) { }

        protected override Task HandleLastStepAsync(SessionModel sessionInfo, FormStep formStep)
        {
            isEnd = true;
            ShowBrowser(false);
            return Task.CompletedTask;
        }

        protected override Task InitializeFirstStepAsync(SessionModel sessionInfo) => Task.CompletedTask;
        protected override void OnWebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) { }
    }
}
