/*
 * Checks the helper classes: LogWriter's result file and log, PDF filtering in FileHelper,
 * ExternalProcessRunner, the embedded resources, and the Unix browser download and detection. Each
 * test instance gets its own temporary folder, which Dispose removes with its contents.
 * WithProgramOnPath writes shell scripts into that folder and puts it first on PATH, so the code
 * under test runs them in place of the programs it calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using solvetra;
using solvetra.BrowserDetect;
using solvetra.BrowserDetect.BrowsersDownload;
using solvetra.classes.FileOperation;
using solvetra.classes.Helpers;
using solvetra.WelteTix;
using Xunit;

namespace SolveTra.Tests
{
    public class HelpersTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void LogWriterWritesTheResultFileAndAppendsToTheLog()
        {
            // ResultFilePath is static and shared, so it is pointed at a file inside this test's
            // folder.
            LogWriter.ResultFilePath = Path.Combine(_folder, "wynik.txt");
            var message = "wynik " + Guid.NewGuid();

            LogWriter.ResultFile(message);
            new LogWriter("drugi " + message);

            Assert.Equal(message, File.ReadAllText(LogWriter.ResultFilePath));
            var log = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(LogWriter).Assembly.Location), "log.txt"));
            // log.txt sits next to the assembly and keeps growing across runs, so the Guid ties
            // the last two lines to this test. ResultFile is expected to log its message as well,
            // before the constructor's line.
            Assert.EndsWith(": " + message, log[log.Length - 2]);
            Assert.EndsWith(": drugi " + message, log[log.Length - 1]);
        }

        [Fact]
        public void FileHelperSeparatesPdfFromOtherFiles()
        {
            foreach (var name in new[] { "a.pdf", "B.PDF", "c.txt", "d.xml" })
            {
                File.WriteAllText(Path.Combine(_folder, name), name);
            }

            // Both names count as PDF, so the extension match ignores case. Ordinal ordering puts
            // "B.PDF" before "a.pdf" because uppercase letters sort first.
            Assert.Equal(new[] { "B.PDF", "a.pdf" }, FileHelper.GetPdfFilesFromDirectory(_folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "c.txt", "d.xml" }, FileHelper.GetNonPdfFiles(_folder).Select(Path.GetFileName).OrderBy(n => n));
            // With a single match, the result is the prefix followed by the name, with no
            // separator.
            Assert.Equal(" -d.xml", FileHelper.GetFileNamesFromDirectory(_folder, "*.xml", ", ", " -"));
        }

        [Fact]
        public async Task ExternalProcessRunnerReturnsExitCodeAndStandardError()
        {
            var response = await new ExternalProcessRunner().RunProcess("/bin/sh", "-c \"echo 'błąd podpisu' >&2; exit 3\"");

            Assert.Equal(3, response.ExitCode);
            Assert.Equal("błąd podpisu", response.Error.Trim());
        }

        [Fact]
        public void ResourcesLoad()
        {
            Assert.Contains("window.calviTro =", EmbeddedResourceReader.ReadEmbeddedResource("solvetra.projects.eTaxOffice.ETaxScripts.js"));
            Assert.Contains("window.calviTroLogin =", EmbeddedResourceReader.ReadEmbeddedResource("solvetra.classes.WebActivity.Login.LoginScripts.js"));
            Assert.NotNull(Resource1.solvetra);
        }

        [Fact]
        public void UnixBrowserDownloadReportsAFailedDownloadAndInstall()
        {
            // The fake sudo writes its arguments to sudo.args beside itself ($0 is the script's
            // path) and exits with 1. So install must report failure, and the command it ran can
            // be read back.
            WithProgramOnPath("sudo", "echo \"$@\" > \"$0.args\"\nexit 1\n", () =>
            {
                var download = new UnixBrowserDownload { browserFileName = Path.Combine("brak", "chrome.deb") };

                Assert.False(download.download());
                Assert.False(download.install());
                Assert.Equal("apt install " + Path.Combine(Directory.GetCurrentDirectory(), "brak", "chrome.deb"), File.ReadAllText(Path.Combine(_folder, "sudo.args")).Trim());
            });
        }

        [Fact]
        public void DetectorFindsChromeAndEdgeAndTheirVersions()
        {
            // The chrome script prints its version for any arguments, the edge script only for
            // --version. "131.0.6778.85" is expected to split into major 131, minor 0, and patch
            // "6778.85" as the remainder.
            WithProgramOnPath("google-chrome", "echo Google Chrome 131.0.6778.85\n", () => WithProgramOnPath("microsoft-edge", "[ \"$1\" = --version ] && echo Microsoft Edge 132.0.2957.140\n", () =>
            {
                var browsers = new Detector().getBrowsers();
                var browser = browsers.Single(b => b.type() == "chrome");

                Assert.Equal(131, browser.version().major);
                Assert.Equal(0, browser.version().minor);
                Assert.Equal("6778.85", browser.version().patch);
                Assert.Equal(132, browsers.Single(b => b.type() == "edge").version().major);
            }));
        }

        // Runs the check with a shell script of that name first on PATH
        private void WithProgramOnPath(string name, string script, Action check)
        {
            var program = Path.Combine(_folder, name);
            File.WriteAllText(program, "#!/bin/sh\n" + script);
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // ':' is the Unix PATH separator, and prepending the folder makes these scripts win
            // over installed programs.
            Environment.SetEnvironmentVariable("PATH", _folder + ":" + path);
            try
            {
                check();
            }
            finally
            {
                // Restoring PATH in finally keeps a failed check from leaving the folder on PATH
                // for later tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
