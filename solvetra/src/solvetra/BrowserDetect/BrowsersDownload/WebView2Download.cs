/*
 * Downloads the WebView2 runtime bootstrapper through the inherited downloadBrowser, runs it with
 * silent install switches and reports the outcome to the result file.
 */
using System;
using System.Diagnostics;
using solvetra.projects;

namespace solvetra.BrowserDetect.BrowsersDownload
{
    /**
     * Description: installWebView2 - downloads Microsoft's WebView2 runtime bootstrapper (Evergreen)
     * and runs it silently, as WindowsBrowserDownload does for Chrome
     */
    public class WebView2Download : BrowserDownload, IProject
    {
        public WebView2Download()
        {
            browserFileName = "MicrosoftEdgeWebview2Setup.exe";
        }

        protected override bool getChrome()
        {
            new LogWriter("Downloading WebView2 runtime, Windows");
            return downloadBrowser("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        }

        public override bool install()
        {
            // Blocks until the installer exits; only exit code 0 counts as success.
            var process = Process.Start(downloadedFileFullPath(), "/silent /install");
            process.WaitForExit();
            return process.ExitCode == 0;
        }

        void IProject.Start()
        {
            try
            {
                // install runs only when the download returned true; any exception from either
                // step is written to the result file as a failure with its message.
                if (getChrome() && install())
                {
                    LogWriter.ResultFile("OK");
                    return;
                }
                LogWriter.ResultFile("Instalacja WebView2 nie powiodła się", true);
            }
            catch (Exception ex)
            {
                LogWriter.ResultFile("Instalacja WebView2 nie powiodła się: " + ex.Message, true);
            }
        }
    }
}
