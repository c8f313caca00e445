/*
 * Template for per-platform browser discovery: detect calls the subclass probes for Chrome,
 * Firefox and Edge in that order and adds each non-null result to a new list. Each probe runs in
 * its own try block, so a failure in one is logged and the remaining probes still run. The
 * returned list can therefore be empty but is never null.
 */
using solvetra.BrowserDetect.Browsers;
using System.Collections.Generic;

namespace solvetra.BrowserDetect.SystemDetectors
{
    public abstract class SystemDetector : IBrowserDetect
    {
        public abstract string getDefaultBrowser();
        public abstract string getInstalledPath(string browserType);

        public List<IBrowser> detect()
        {
            var browsers = new List<IBrowser>();
            // This variable is reused across the three probes; each assignment replaces the
            // previous value before the null check.
            Browser browserTemporary = null;
            try
            {
                if ((browserTemporary = getChrome()) != null) browsers.Add(browserTemporary);
            }
            catch (System.Exception)
            {
                new LogWriter("Unsupported error while searching for Chrome");
            }
            try
            {
                if ((browserTemporary = getFirefox()) != null) browsers.Add(browserTemporary);
            }
            catch (System.Exception)
            {
                new LogWriter("Unsupported error while searching for Firefox");
            }
            try
            {
                if ((browserTemporary = getEdge()) != null) browsers.Add(browserTemporary);
            }
            catch (System.Exception)
            {
                new LogWriter("Unsupported error while searching for Chrome");
            }
            return browsers;
        }

        protected abstract Chrome getChrome();
        protected abstract Firefox getFirefox();
        protected abstract Edge getEdge();
    }
}
