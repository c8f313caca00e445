/*
 * Reads the command-line arguments for the WebView2 install step. When at least two are given, a
 * non-empty second argument becomes LogWriter.ResultFilePath. With fewer, a LogWriter entry
 * records the expected and received counts.
 */
namespace solvetra.ParamsParser
{
    public class InstallWebView2Parser : AbstractParser
    {
        public string filePath { get; protected set; } = "";
        protected int argumentsExpectedCount { get; private set; } = 2;
        public override void parse(string[] args)
        {
            if (args.Length >= argumentsExpectedCount)
            {
                int argIndex = 1;

                if (args[argIndex] != "")
                {
                    LogWriter.ResultFilePath = args[argIndex];
                }
            }
            else
            {
                new LogWriter(
                    "argumentsExpectedCount should run with parameters count: " + argumentsExpectedCount +
                    ", parameters received: " + args.Length, false);
            }
        }
    }
}
