/*
 * IOs implementation that identifies its platform by the type name "unix".
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Os
{
    public class UnixOs : IOs
    {
        public string type()
        {
            return "unix";
        }
    }
}
