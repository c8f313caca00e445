/*
 * Linux variant: getChrome downloads a .deb package to the shared file path, creating the file
 * first. install() passes that path to apt install under sudo and reports success only on exit
 * code 0.
 */
using System;
using System.Diagnostics;

namespace solvetra.BrowserDetect.BrowsersDownload
{
    public class UnixBrowserDownload : BrowserDownload
    {
        protected override bool getChrome()
        {
            try
            {
                string url = "https://dl.google.com/linux/direct/google-chrome-stable_current_amd64.deb";
                new LogWriter("Downloading browser: Chrome, Unix");
                return downloadBrowser(url, createFileIfNotExists: true);
            }
            catch (Exception) { new LogWriter("Cannot download Chrome, Unix"); return false; }
        }

        public override bool install()
        {
            Process installChromePackageProcess = new Process()
            {
                StartInfo = { FileName = "sudo", Arguments = $"apt install \"{downloadedFileFullPath()}\"" }
            };
            installChromePackageProcess.Start();
            // Waits for apt to finish because ExitCode can only be read after the process has
            // exited.
            installChromePackageProcess.WaitForExit();
            return installChromePackageProcess.ExitCode == 0;
        }
    }
}
