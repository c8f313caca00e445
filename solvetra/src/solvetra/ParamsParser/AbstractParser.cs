using System;
using System.Text;

namespace solvetra.ParamsParser
{
    /**
     * Description: Base class of the parameters parsers
     */
    public abstract class AbstractParser : IParser
    {
        public String epuapLogin { get; set; } = "";
        public String epuapPass { get; set; } = "";
        public String logDirectory { get; set; } = "";

        public abstract void parse(String[] args);

        /// <summary>
        /// Throws FormatException for input that is not valid Base64; the decoded bytes are read as
        /// UTF-8.
        /// </summary>
        protected String fromBase64(String value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /**
         * Description: Reads the arguments common to all commands, as EDeliveryParser does:
         * args[1] result file, args[2] ePUAP login, args[3] password (Base64)
         * Return: false (and a log line) when fewer than argumentsExpectedCount arguments were given
         */
        protected bool parseCommonArguments(String[] args, int argumentsExpectedCount)
        {
            if (args.Length < argumentsExpectedCount)
            {
                // args[0] is used as the command name in the log line.
                new LogWriter(
                    args[0] + " should run with parameters count: " + argumentsExpectedCount +
                    ", parameters received: " + args.Length, false);
                return false;
            }

            // An empty argument keeps the "" default, so a value can be skipped by passing "".
            // args[1] sets both the result file path and logDirectory.
            if (args[1] != "")
            {
                LogWriter.ResultFilePath = args[1];
                logDirectory = args[1];
            }

            if (args[2] != "")
            {
                epuapLogin = args[2];
            }

            if (args[3] != "")
            {
                epuapPass = fromBase64(args[3]);
            }

            return true;
        }
    }
}
