/*
 * Holds process-wide static state and a file check. Two volatile flags behind static properties
 * can be read and written from different threads; the browser check starts true and the inactivity
 * check starts false. HasWritePermissionOnFile tries to open an existing file for exclusive write
 * and reports false on an I/O or access error. A missing file counts as writable.
 */
using System;
using System.IO;
using System.Drawing;

namespace solvetra.WebActivity
{
    public class WebOperations
    {
        private static Point initialBrowserPosition = new Point(0, 0);
        private static Size initialBrowserSize = new Size(0, 0);
        
        private static volatile bool _checkBrowserThreadStatus = true;
        public static bool checkBrowserThreadStatus
        {
            get { return _checkBrowserThreadStatus;}
            set { _checkBrowserThreadStatus = value; }
        }
        
        private static volatile bool _checkInactivityThreadStatus = false;
        public static bool checkInactivityThreadStatus
        {
            get { return _checkInactivityThreadStatus; }
            set { _checkInactivityThreadStatus = value; }
        }
        
        public static bool HasWritePermissionOnFile(string path)
        {
            try
            {
                var fileInfo = new FileInfo(path);
                
                if (!fileInfo.Exists)
                {
                    return true;
                }
                
                // FileShare.None also fails when another process has the file open, so a locked
                // file reports false.
                using (var stream = fileInfo.Open(FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }
    }
}
