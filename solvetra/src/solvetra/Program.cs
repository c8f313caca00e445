/*
 * Entry point that maps the first argument to a parser and a project, fills the parser from the
 * full argument array and runs the project. A missing or unknown command prints to standard error
 * and exits with 2; otherwise Main returns 0 once Start returns, whatever the project did.
 */
using System;
using solvetra.BrowserDetect.BrowsersDownload;
using solvetra.classes.ParamsParser;
using solvetra.ParamsParser;
using solvetra.projects;
using solvetra.projects.eDelivery;
using solvetra.projects.eTaxOffice;

namespace solvetra
{
    public static class Program
    {
        /// <summary>
        /// WinForms and WebView2 windows need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            IProject project = CreateProject(args);
            if (project == null)
            {
                Console.Error.WriteLine("Nieznane polecenie: " + (args.Length > 0 ? args[0] : ""));
                return 2;
            }

            project.Start();
            return 0;
        }

        /**
         * Description: args[0] is the command; its parser reads the arguments, its project does the job
         * Return: the project, or null for a missing or unknown command
         */
        public static IProject CreateProject(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "eDelivery":
                    return new EDelivery(ParseArguments(new EDeliveryParser(), args));
                case "eTaxOffice":
                    return new ETaxNew(ParseArguments(new FormAutoFillerParser(), args), 80000);
                case "ceidg":
                    return new Ceidg(ParseArguments(new FormAutoFillerParser(), args), 80000);
                case "eZus":
                    return new EzusWebview(ParseArguments(new EZusParser(), args));
                case "ePlatnik":
                    // ePlatnik uses the same argument layout as eZus.
                    return new EPlatnikWebview(ParseArguments(new EZusParser(), args));
                case "fileSign":
                    return new FileSignWebview2(ParseArguments(new FileSignParser(), args));
                case "generalScripture":
                    return new GeneralScripture2(ParseArguments(new GeneralScriptureParser(), args));
                case "installWebView2":
                    // The parser is filled only for what its parsing sets elsewhere;
                    // WebView2Download is built without it.
                    ParseArguments(new InstallWebView2Parser(), args);
                    return new WebView2Download();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the same parser with its concrete type, so each case parses the arguments and
        /// constructs its project in one expression.
        /// </summary>
        private static T ParseArguments<T>(T parser, string[] args) where T : IParser
        {
            parser.parse(args);
            return parser;
        }
    }
}
