/*
 * Finds browsers on Unix-like systems by locating each executable with /usr/bin/which, running it
 * with a version flag and parsing the printed text into a Version tagged with UnixOs.
 * executeProcess is the shared runner: it returns trimmed standard output, or null on any
 * exception, and the probes treat null as not installed. getInstalledPath reuses the same which
 * lookup. The default browser is always reported as an empty string.
 */
using solvetra.BrowserDetect.Browsers;
using solvetra.BrowserDetect.Os;
using System;
using System.Diagnostics;
using Version = solvetra.BrowserDetect.Browsers.Version;

namespace solvetra.BrowserDetect.SystemDetectors
{
    public class UnixBrowserDetect : SystemDetector
    {
        protected override Chrome getChrome()
        {
            var chromePath = pathDetector("google-chrome");
            // An empty which result passes this check, but starting an empty file name fails
            // inside executeProcess and returns null, so the probe still returns null.
            if ( null == chromePath ) return null;
            var version = executeProcess(chromePath, "--version");
            if ( version != null)
            {
                // Drops the first 14 characters and splits the rest on dots; for text whose
                // version starts at index 14 and reads 120.0.6099.109 this gives major 120, minor
                // 0 and patch "6099.109". Fewer than four parts throws, and SystemDetector.detect
                // catches and logs it.
                string[] chromeVersionParts = version.Substring(14).Split('.');
                return new Chrome(new Version(new UnixOs(), Convert.ToInt32(chromeVersionParts[0]), Convert.ToInt32(chromeVersionParts[1]), chromeVersionParts[2] + "." + chromeVersionParts[3]));
            }
            return null;
        }

        protected override Firefox getFirefox()
        {
            var firefoxPath = pathDetector("firefox");
            if (null == firefoxPath) return null;
            var version = executeProcess(firefoxPath, "-v");
            if (version != null)
            {
                // Same parsing after a 16-character prefix, but only major and minor are kept, so
                // patch stays "".
                string[] firefoxVersionParts = version.Substring(16).Split('.');
                return new Firefox(new Version(new UnixOs(), Convert.ToInt32(firefoxVersionParts[0]), Convert.ToInt32(firefoxVersionParts[1])));
            }
            return null;
        }

        protected override Edge getEdge()
        {
            var edgePath = pathDetector("microsoft-edge");
            // Unlike the other probes, this one also treats an empty which result as not
            // installed.
            if (null == edgePath || "" == edgePath) return null;
            var version = executeProcess(edgePath, "--version");
            if (version != null)
            {
                // Drops a 15-character prefix and uses only the first two dot-separated parts.
                string[] edgeVersionParts = version.Substring(15).Split('.');
                return new Edge(new Version(new UnixOs(), Convert.ToInt32(edgeVersionParts[0]), Convert.ToInt32(edgeVersionParts[1])));
            }
            return null;
        }

        public override string getDefaultBrowser()
        {
            try
            {
                // No lookup is done on Unix, so Detector.defaultBrowserName ends up empty.
                return "";
            }
            catch (Exception)
            {
                new LogWriter("No default Browser, Unix");
                return null;
            }
        }

        protected string pathDetector(string program)
        {
            // which prints the resolved path on standard output, and executeProcess trims the
            // trailing newline.
            return executeProcess("/usr/bin/which", program);
        }

        public override string getInstalledPath(string browserType)
        {
            return pathDetector(browserType);
        }

        protected string executeProcess(string path, string arguments = null)
        {
            try
            {

                var psi = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                // Left unset when null, so the program runs with no arguments.
                if (null != arguments) psi.Arguments = arguments;

                using var process = new Process { StartInfo = psi };
                process.Start();
                // ReadToEnd blocks until the child closes its output. Standard error is not
                // redirected and stays attached to this process's console.
                return process.StandardOutput.ReadToEnd().Trim();
                
            }
            catch (Exception e)
            {
                new LogWriter($"Process execution failed: {e.Message}");
            }

            return null;
        }
    }
}
