/*
 * Browser subclass whose constructor stores the given Version and which reports the names "chrome"
 * and "chromedriver".
 */
using System;

namespace solvetra.BrowserDetect.Browsers
{
    public class Chrome : Browser
    {
        public Chrome(Version version)
        {
            setVersion(version);
        }

        public override string type()
        {
            return "chrome";
        }

        public override string driver()
        {
            return "chromedriver";
        }
    }
}
