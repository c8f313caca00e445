/*
 * Fetches a browser installer into the current working directory and later runs it. download()
 * calls the subclass's getChrome, which passes a URL to downloadBrowser, and install() runs the
 * saved file. Both steps find the file through downloadedFileFullPath, so browserFileName and the
 * working directory must stay the same between download() and install(). Any exception that
 * escapes getChrome is logged and makes download() return false.
 */
using System.IO;
using System.Net;
using System;

namespace solvetra.BrowserDetect.BrowsersDownload
{
    public abstract class BrowserDownload : IBrowserDownload
    {
        public string browserFileName = "browserFileName.exe";
        public abstract bool install();

        public bool download()
        {
            try
            {
                return this.getChrome();
            }
            catch (Exception)
            {
                new LogWriter("Unsupported error while downloading for Chrome");
            }
            return false;
        }

        public bool downloadBrowser(string browserDownloadPath, bool createFileIfNotExists = false)
        {
            string fileFullLocation = downloadedFileFullPath();

            // An empty file is created first only when asked; WebClient.DownloadFile then
            // overwrites it with the downloaded content.
            if (createFileIfNotExists && !File.Exists(fileFullLocation)) File.Create(fileFullLocation).Dispose();
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(browserDownloadPath, fileFullLocation);
            }
            new LogWriter("Browser has been downloaded");
            return true;
        }

        protected string downloadedFileFullPath()
        {
            string currentDir = getBrowserDownloadDirectoryFullPath();
            char directorySeparator = Path.DirectorySeparatorChar;
            return $"{currentDir}{directorySeparator}{this.browserFileName}";
        }

        protected string getBrowserDownloadDirectoryFullPath()
        {
            // The directory is resolved on every call, so changing the working directory between
            // download and install points install at a different file.
            return Directory.GetCurrentDirectory();
        }

        protected abstract bool getChrome();
    }
}
