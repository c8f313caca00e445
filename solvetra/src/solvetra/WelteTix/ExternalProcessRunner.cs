/*
 * Starts a windowless process with redirected standard error and returns its exit code together
 * with everything it wrote there.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using solvetra.classes.Models;

namespace solvetra.WelteTix
{
    public class ExternalProcessRunner
    {
        public async Task<ExternalProcessResponse> RunProcess(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            });
            // Reading stderr to the end before waiting keeps a full pipe from blocking the child
            // before it can exit.
            var error = await process.StandardError.ReadToEndAsync();
            await Task.Run(() => process.WaitForExit());
            return new ExternalProcessResponse()
            {
                ExitCode = process.ExitCode,
                Error = error
            };
        }
    }
}
