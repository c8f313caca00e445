/*
 * Lists the files in the top level of a directory: PDFs, non-PDFs, or names matching a pattern
 * joined into one string.
 */
using System;
using System.IO;
using System.Linq;

namespace solvetra.classes.FileOperation
{
    public static class FileHelper
    {
        public static string[] GetPdfFilesFromDirectory(string directory)
        {
            return Directory.GetFiles(directory).Where(IsPdf).ToArray();
        }

        public static string[] GetNonPdfFiles(string directory)
        {
            return Directory.GetFiles(directory).Where(file => !IsPdf(file)).ToArray();
        }

        public static string GetFileNamesFromDirectory(string directory, string pattern, string separator, string prefix)
        {
            // Example: pattern *.xml, separator ; and prefix att/ over a.xml and b.xml give
            // att/a.xml;att/b.xml.
            return string.Join(separator, Directory.GetFiles(directory, pattern).Select(file => prefix + Path.GetFileName(file)));
        }

        private static bool IsPdf(string file)
        {
            // Case-insensitive, so .PDF counts.
            return Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
