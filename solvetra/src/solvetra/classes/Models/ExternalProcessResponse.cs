/*
 * Exit code and captured standard error from ExternalProcessRunner.RunProcess.
 */
namespace solvetra.classes.Models
{
    public class ExternalProcessResponse
    {
        public int ExitCode { get; set; }
        public string Error { get; set; }
    }
}
