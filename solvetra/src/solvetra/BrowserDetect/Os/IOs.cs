/*
 * Contract for an operating system that reports its type as text.
 */
using System;

namespace solvetra.BrowserDetect.Os
{
    public interface IOs
    {
        String type();
    }
}
