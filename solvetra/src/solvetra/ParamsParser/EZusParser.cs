/*
 * Reads the common arguments and, when at least five are given, a non-empty args[4] as filePath;
 * otherwise filePath stays empty.
 */
namespace solvetra.ParamsParser
{
    public class EZusParser : AbstractParser
    {
        public string filePath { get; protected set; } = "";
        protected int argumentsExpectedCount { get; private set; } = 5;

        public override void parse(string[] args)
        {
            if (parseCommonArguments(args, argumentsExpectedCount) && args[4] != "")
            {
                filePath = args[4];
            }
        }
    }
}
