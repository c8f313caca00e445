using solvetra.BrowserDetect.Browsers;
using System.Collections.Generic;

namespace solvetra.BrowserDetect.SystemDetectors
{
    /**
     * Description: Interface for BrowserDetect class
     */
    interface IBrowserDetect
    {
        /**
         * Description: Detect installed browsers
         * Return: List of detected browsers
         */
        List<IBrowser> detect();

        /**
         * Description: Get default browser name
         * Return: Default browser name
         */
        string getDefaultBrowser();

        /**
         * Description: Get installed browser path
         * browserType: type of browser eg: firefox
         * Return: Path to browser executable
         */
        string getInstalledPath(string browserType);
    }
}
