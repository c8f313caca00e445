/*
 * Browser subclass that stores its Version at construction and reports "default" as its type and
 * "defaultdriver" as its driver.
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Browsers
{
    public class Default : Browser
    {
        public Default(Version version)
        {
            setVersion(version);
        }

        public override string type()
        {
            return "default";
        }

        public override string driver()
        {
            return "defaultdriver";
        }
    }
}
