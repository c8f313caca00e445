/*
 * Builds paths from the directory of the running assembly. getFileUploadPath returns that
 * directory with a trailing separator, and every lookup writes the directory to the log.
 */
using System.IO;
using System.Reflection;

namespace solvetra.FileOperation
{
    public class Paths
    {
        public static string getExeDirectoryPath()
        {
            var exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            new LogWriter($"Exe directory path: {exePath}");
            return exePath;
        }

        public static char getPathSeparator()
        {
            return System.IO.Path.DirectorySeparatorChar;
        }

        public static string getFileUploadPath()
        {
            return getExeDirectoryPath() + getPathSeparator();
        }
    }
}
