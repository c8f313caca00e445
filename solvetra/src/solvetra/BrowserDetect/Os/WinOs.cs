/*
 * IOs implementation that identifies its platform by the type name "win".
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Os
{
    public class WinOs : IOs
    {
        public string type()
        {
            return "win";
        }
    }
}
