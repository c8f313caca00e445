/*
 * Finds Chrome and Edge on Windows by looking up the browser's open command under the machine-wide
 * StartMenuInternet registry key and reading the product version of the executable it names.
 * getInstalledPath does the lookup with a case-insensitive substring match on subkey names, uses
 * the WOW6432Node view when it exists, and returns an empty string when no name matches. The
 * default browser comes from the current user's http UserChoice ProgId. Every probe catches its
 * own exceptions, logs them and returns null, and getFirefox always returns null, so Firefox is
 * never reported here.
 */
using solvetra.BrowserDetect.Browsers;
using solvetra.BrowserDetect.Os;
using Microsoft.Win32;
using System;
using Version = solvetra.BrowserDetect.Browsers.Version;

namespace solvetra.BrowserDetect.SystemDetectors
{
    public class WindowsBrowserDetect : SystemDetector
    {
        protected override Chrome getChrome()
        {
            try
            {
                string chromePath = getInstalledPath("Chrome");
                // Throwing sends the not-found case into the same catch that logs and returns
                // null.
                if ("" == chromePath) throw new Exception("No Chrome Browser, Windows");
                // ProductVersion is split on dots, so 120.0.6099.109 gives major 120, minor 0 and
                // patch "6099.109"; fewer than four parts throws into the catch.
                string[] chromeVersionParts = System.Diagnostics.FileVersionInfo.GetVersionInfo(chromePath).ProductVersion.Split('.');

                return new Chrome(new Version(new WinOs(), Convert.ToInt32(chromeVersionParts[0]), Convert.ToInt32(chromeVersionParts[1]), chromeVersionParts[2] + "." + chromeVersionParts[3]));
            }
            catch (Exception)
            {
                new LogWriter("No Chrome Browser, Windows");
                return null;
            }
        }

        protected override Firefox getFirefox()
        {
            try
            {
                return null;
            }
            catch (Exception)
            {
                new LogWriter("No Firefox Browser, Windows");
                return null;
            }
        }

        protected override Edge getEdge()
        {
            try
            {
                string edgePath = getInstalledPath("Edge");
                if ("" == edgePath) throw new Exception("No Edge Browser, Windows");
                // Same version parsing as for Chrome, applied to the executable found for Edge.
                string[] edgeVersionParts = System.Diagnostics.FileVersionInfo.GetVersionInfo(edgePath).ProductVersion.Split('.');

                return new Edge(new Version(new WinOs(), Convert.ToInt32(edgeVersionParts[0]), Convert.ToInt32(edgeVersionParts[1]), edgeVersionParts[2] + "." + edgeVersionParts[3]));
            }
            catch (Exception)
            {
                new LogWriter("No Edge Browser, Windows");
                return null;
            }
        }

        public override string getDefaultBrowser()
        {
            try
            {
                return getDefaultBrowserName();
            }
            catch (Exception)
            {
                new LogWriter("No default Browser, Windows");
                return null;
            }
        }

        public override string getInstalledPath(string browserType)
        {
            // The WOW6432Node path is tried first, and the native path is the fallback when that
            // key does not exist.
            string internetClientsStartMenuPath = "SOFTWARE\\WOW6432Node\\Clients\\StartMenuInternet";
            RegistryKey baseRegistryInternetClientsStartMenu = Registry.LocalMachine.OpenSubKey(internetClientsStartMenuPath);
            if (null == baseRegistryInternetClientsStartMenu)
            {
                internetClientsStartMenuPath = "SOFTWARE\\Clients\\StartMenuInternet";
                baseRegistryInternetClientsStartMenu = Registry.LocalMachine.OpenSubKey(internetClientsStartMenuPath);
            }

            // The names are read and the key is closed before matching. The first subkey whose
            // lowercased name contains the lowercased browserType wins, so "Edge" matches any name
            // containing "edge".
            string[] browsersNames = baseRegistryInternetClientsStartMenu.GetSubKeyNames();
            baseRegistryInternetClientsStartMenu.Close();
            string browserName = "";
            for (int i = 0; i < browsersNames.Length; i++)
            {
                if (browsersNames[i].ToLower().Contains(browserType.ToLower()))
                {
                    browserName = browsersNames[i];
                    break;
                }
            }

            if (browserName != "")
            {
                string fullPathSubregistryPath = $"{internetClientsStartMenuPath}\\{browserName}\\shell\\open\\command";
                using (RegistryKey commandRegistry = Registry.LocalMachine.OpenSubKey(fullPathSubregistryPath))
                {
                    // The command key's default value holds the executable path, and surrounding
                    // quotes are trimmed so FileVersionInfo gets a plain path.
                    return commandRegistry.GetValue(null).ToString().Trim('"');
                }
            }
            else
            {
                return "";
            }
        }

        private string getDefaultBrowserName()
        {
            string browser = string.Empty;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", false))
            {
                // A missing UserChoice key yields an empty name rather than null.
                if (key == null)
                    return browser;

                string path = key.GetValue("Progid").ToString().ToLower();
                // The checks run in order and the first match wins, so a ProgId with none of these
                // tokens leaves the name empty. A ProgId that starts with "app" is also reported
                // as edge.
                if (path.Contains("chrome")) browser = "chrome";
                else if (path.Contains("firefox")) browser = "firefox";
                else if (path.Contains("safari")) browser = "safari";
                else if (path.Contains("opera")) browser = "opera";
                else if (path.Contains("msedgehtm") || path.StartsWith("app"))
                {
                    browser = "edge";
                } 
                    
                else if (path.Contains("ie.")) browser = "ie";
            }
            return browser;
        }
    }
}
