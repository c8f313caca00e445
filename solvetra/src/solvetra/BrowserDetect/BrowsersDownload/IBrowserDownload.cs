/*
 * Contract with download and install steps, each returning a bool.
 */
namespace solvetra.BrowserDetect.BrowsersDownload
{
    interface IBrowserDownload
    {
        bool download();
        bool install();
    }
}
