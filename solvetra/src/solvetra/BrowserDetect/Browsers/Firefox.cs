/*
 * Browser subclass whose constructor stores the given Version and which reports the names
 * "firefox" and "geckodriver".
 */
using System;

namespace solvetra.BrowserDetect.Browsers
{
    public class Firefox : Browser
    {
        public Firefox(Version version)
        {
            setVersion(version);
        }

        public override string type()
        {
            return "firefox";
        }

        public override string driver()
        {
            return "geckodriver";
        }

    }
}
