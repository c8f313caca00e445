/*
 * Browser subclass whose constructor stores the given Version and which reports the names "edge"
 * and "edgedriver".
 */
using System;

namespace solvetra.BrowserDetect.Browsers
{
    public class Edge : Browser
    {
        public Edge(Version version)
        {
            setVersion(version);
        }

        public override string type()
        {
            return "edge";
        }

        public override string driver()
        {
            return "edgedriver";
        }
    }
}
