/*
 * Contract for a detected browser's version, type and driver strings.
 */
using System;

namespace solvetra.BrowserDetect.Browsers
{
    public interface IBrowser
    {
        Version version();
        String type();
        String driver();
    }
}
