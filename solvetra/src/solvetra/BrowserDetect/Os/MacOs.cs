/*
 * IOs implementation that identifies its platform by the type name "mac".
 */
using solvetra.BrowserDetect.Os;

namespace solvetra.BrowserDetect.Os
{
    public class MacOs : IOs
    {
        public string type()
        {
            return "mac";
        }
    }
}
