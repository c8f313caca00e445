/*
 * Abstract base that stores a detected browser's Version through setVersion and returns it from
 * version(); subclasses supply only the type and driver names.
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Browsers
{
    public abstract class Browser : IBrowser
    {
        protected Version ver;
        public abstract string type();
        public abstract string driver();

        public void setVersion(Version version)
        {
            ver = version;
        }

        public Version version()
        {
            return ver;
        }
    }
}
