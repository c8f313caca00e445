/*
 * Windows variant: getChrome downloads an installer executable to the shared file path. install()
 * starts that file with silent-install arguments, waits for it to exit and then returns true.
 */
using System;
using System.Diagnostics;

namespace solvetra.BrowserDetect.BrowsersDownload
{
    public class WindowsBrowserDownload : BrowserDownload
    {
        protected override bool getChrome()
        {
            try
            {
                string url = "https://dl.google.com/chrome/install/latest/chrome_installer.exe";
                new LogWriter("Downloading browser: Chrome, Windows");
                return downloadBrowser(url);
            }
            catch (Exception) { new LogWriter("Cannot download Chrome, Windows"); return false; }
        }

        public override bool install()
        {
            new LogWriter("Install browser, Start");
            // The downloaded file is itself the program that runs, so download() has to complete
            // before this call or Start throws.
            var process = new Process()
            {
                StartInfo = { FileName = downloadedFileFullPath(), Arguments = "/silent /install" }
            };
            process.Start();
            new LogWriter("Install browser, before Wait");
            process.WaitForExit();
            new LogWriter("Install browser, after Wait");
            return true;
        }
    }
}
