/*
 * Picks a Windows or Unix detector from the platform read once in the constructor. That detector
 * finds the installed browsers, the default browser name and a browser's install path. getBrowsers
 * runs detection lazily on its first call and caches the list in browsers, and detect also
 * refreshes defaultBrowserName. getIOsName maps the same platform families to a display name
 * without needing an instance.
 */
using solvetra.BrowserDetect.Browsers;
using solvetra.BrowserDetect.SystemDetectors;
using System;
using System.Collections.Generic;

namespace solvetra.BrowserDetect
{
    public class Detector
    {
        /// <summary>
        /// Empty until detect runs; afterwards it holds the detector's answer, which can be an
        /// empty string or null.
        /// </summary>
        public string defaultBrowserName { get; set; } = "";
        /// <summary>
        /// Null means detection has not run yet, and getBrowsers uses that to trigger detect
        /// exactly once.
        /// </summary>
        protected List<IBrowser> browsers;
        protected PlatformID platformID;

        public Detector()
        {
            platformID = Environment.OSVersion.Platform;
            new LogWriter($"Platform: {platformID}");
        }

        protected void detect(bool firstRun = true)
        {
            IBrowserDetect osDetect = null;

            switch (platformID)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    osDetect = new WindowsBrowserDetect();
                    break;

                case PlatformID.Unix:
                    osDetect = new UnixBrowserDetect();
                    break;
            }

            defaultBrowserName = osDetect.getDefaultBrowser();
            browsers = osDetect.detect();
            // When nothing was found on a first run, ResultFile writes the message to the result
            // file and the log, prints it to standard error and ends the process with exit code 1.
            if((browsers == null || browsers.Count == 0) && firstRun)
            {
                LogWriter.ResultFile("Prosimy zainstalować przeglądarkę Chrome lub Edge, aby korzystać z e-wysyłki poprzez przeglądarkę", true);
            }
        }

        public List<IBrowser> getBrowsers()
        {
            // Only null triggers detection, so an empty list that was already found is kept and
            // not retried.
            if(browsers == null)
            {
                detect();
            }

            foreach (var browser in browsers)
            {
                new LogWriter($"{browser.type()} {browser.version().major}");
            }

            return browsers;
        }

        public string getBrowserInstalledPath(string browserType)
        {
            // A fresh detector is built here instead of reusing the one from detect, so this works
            // even before getBrowsers has been called.
            IBrowserDetect osDetect = null;

            switch (platformID)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    osDetect = new WindowsBrowserDetect();
                    break;

                case PlatformID.Unix:
                    osDetect = new UnixBrowserDetect();
                    break;
            }

            return osDetect.getInstalledPath(browserType);
        }

        public static string getIOsName()
        {
            PlatformID platformID = Environment.OSVersion.Platform;
            // Stays empty for any platform outside the Windows family and Unix, for example
            // MacOSX.
            string iOsName = "";

            switch (platformID)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    iOsName = "Windows";
                    break;

                case PlatformID.Unix:
                    iOsName = "Unix";
                    break;
            }
            return iOsName;
        }
    }
}
