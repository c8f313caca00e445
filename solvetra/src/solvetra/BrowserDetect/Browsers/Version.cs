/*
 * Holds a browser version as an integer major and minor, a free-form patch string and the
 * operating system it was found on. All four are set once in the constructor and are read-only
 * from outside.
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Browsers
{
    public class Version
    {
        public int major { get; private set; }
        public int minor { get; private set; }
        public string patch { get; private set; } = "";
        public IOs os { get; private set; }

        public Version(IOs os, int major = 0, int minor = 0, string patch = "")
        {
            this.os = os;
            this.major = major;
            this.minor = minor;
            this.patch = patch;
        }
    }
}
