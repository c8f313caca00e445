using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Mail;
using System.Web;
using System.Reflection;
using static System.Net.Mime.MediaTypeNames;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using solvetra.classes.ParamsParser;
using System.Linq.Expressions;
using solvetra.classes.Models;

namespace solvetra
{
    class GeneralScriptureStatus
    {
        public int status;
        public string value;
        public string type;
    }
    public class XmlObject
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<string> warnings { get; set; }
        public List<List<XmlObject>> podatnikPlatnicy { get; set; }
        public List<XmlObject> fields { get; set; }
        public XmlObject(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
        public XmlObject(List<string> warnings)
        {
            this.name = "warnings";
            this.warnings = warnings;
        }
        public XmlObject(List<List<XmlObject>> podatnikPlatnicy)
        {
            this.name = "podatnkPlatnicy";
            this.podatnikPlatnicy = podatnikPlatnicy;
        }
        public XmlObject(List<XmlObject> fields)
        {
            this.name = "fields";
            this.fields = fields;
        }
    }
    class SourceForm
    {
        public string formId { get; set; }
        public string code { get; set; }
        public int numberCode { get; set; }
        public string nip { get; set; }
        public string pesel { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public int variant { get; set; }
    }
    class SourceFormsResponse
    {
        public List<SourceForm> sourceForms { get; set; }
    }
    class FormDetails
    {
        public string formId { get; set; }
        public int code { get; set; }
        public string symbol { get; set; }
        public string xmlData { get; set; }
        public int? year { get; set; }
        public string resultCode { get; set; }
        public string message { get; set; }
    }
    class PayerData
    {
        public string fullName { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        public string nip { get; set; }
        public string pesel { get; set; }
        public string identity { get; set; }
        public string dateOfBirth { get; set; }
        public string language { get; set; }
        public string sessionId { get; set; }
    }
    public class Declaration
    {
        public string declarationId { get; set; }
        public int documentType { get; set; }
        public int formType { get; set; }
        public int objectiveType { get; set; }
        public string submitDate { get; set; }
        public DeclarationPeriod declarationPeriod { get; set; }
    }
    public class DeclarationPeriod
    {
        public int periodType { get; set; }
        public int year { get; set; }
        public int value { get; set; }
        public string periodFrom { get; set; }
        public string periodTo { get; set; }
        public string date { get; set; }
        public int periodAsValue { get; set; }
    }

    public class StopController
    {
        // A delegate type to be used as the handler routine
        // for SetConsoleCtrlHandler.
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        // An enumerated type for the control messages
        // sent to the handler routine.
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            Environment.Exit(0);

            return true;
        }

        // kept here, so that the collector does not free the handler that the console still calls
        private static HandlerRoutine _handler = new HandlerRoutine(ConsoleCtrlCheck);

        public static void Init()
        {
            SetConsoleCtrlHandler(_handler, true);
        }
    }

    public class SystemVersion
    {
        public SystemVersion() { }
        public static void Show()
        {
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            new LogWriter($"SolveTra version: {fvi.FileVersion}", false);
        }
    }
    public class FileOperations
    {
        public static void WaitForFileDownload(string downloadsPath)
        {
            long previousFileSize;
            for (int i = 0; i < 30; i++)
            {
                if (File.Exists(downloadsPath))
                {
                    break;
                }
                Thread.Sleep(1000);
            }

            previousFileSize = new FileInfo(downloadsPath).Length;
            for (int i = 0; i < 30; i++)
            {
                Thread.Sleep(1000);
                long currentFileSize = new FileInfo(downloadsPath).Length;

                if (currentFileSize == previousFileSize && previousFileSize != 0)
                {
                    break;
                }
                previousFileSize = currentFileSize;
            }
        }
    }
    public class LogWriter
    {
        bool firstRun;
        public static string ResultFilePath = "";
        public static string logDirectory = "default"; // Ustawić w zależności od potrzeby

        string m_exePath = string.Empty;
        bool logsEnabled = true;
        public LogWriter(string logMessage, bool first = false)
        {
            firstRun = first;
            if (logsEnabled) LogWrite(logMessage);
        }
        public void LogWrite(string logMessage)
        {
            m_exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try
            {
                using (StreamWriter w = File.AppendText(Path.Combine(m_exePath, "log.txt")))
                {
                    Log(logMessage, w);
                }
            }
            catch (Exception)
            {
            }
        }
        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                if (firstRun)
                {
                    txtWriter.WriteLine("");
                    txtWriter.WriteLine("------------------------------------------------------------");
                }
                txtWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": {0}", logMessage);
            }
            catch (Exception ex)
            {
            }
        }
        public static void ResultFile(string message, bool error = false, int resultCode = 1, bool logToFile = true)
        {
            if (logToFile)
            {
                try
                {
                    File.WriteAllText(ResultFilePath, message);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Błąd zapisu do pliku {ResultFilePath}: {ex.Message}. " + message);
                }
            }
            new LogWriter(message);
            
            if (error)
            {
                Console.Error.WriteLine(message);
                Environment.Exit(resultCode);
            }
        }

    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource1
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resource1()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("solvetra.Resource1", typeof(Resource1).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Icon solvetra
        {
            get
            {
                object obj = ResourceManager.GetObject("solvetra", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
