/*
 * Carries the result of a page error check: two presence flags and the collected alert messages.
 */
using System.Collections.Generic;

namespace solvetra.projects.eTaxOffice
{
    public class ErrorCheckResult
    {
        public bool IsErrorAlertContainerPresent { get; set; }
        public bool IsAlertSpanPresent { get; set; }
        public List<string> AlertMessages { get; set; }
    }
}
