/*
 * Reads the common arguments, then args[4] to args[10] into department, signature and attachment
 * fields, and an optional args[11]; with fewer than 11 arguments no field here is set.
 */
namespace solvetra.ParamsParser
{
    public class GeneralScriptureParser : AbstractParser
    {
        public string departmentName { get; protected set; } = "";
        public string departmentUri { get; protected set; } = "";
        public string signatureTitle { get; protected set; } = "";
        public string signatureDescription { get; protected set; } = "";
        public string signatureKind { get; protected set; } = "";
        public string signatureKindOther { get; protected set; } = "";
        public string attachmentsPath { get; protected set; } = "";
        public bool testing { get; protected set; }
        protected int argumentsExpectedCount { get; private set; } = 11;

        public override void parse(string[] args)
        {
            // Empty arguments keep the empty defaults; the title, description and other-kind text
            // arrive Base64-encoded and are decoded as UTF-8.
            if (parseCommonArguments(args, argumentsExpectedCount))
            {
                if (args[4] != "")
                {
                    departmentName = args[4];
                }

                if (args[5] != "")
                {
                    departmentUri = args[5];
                }

                if (args[6] != "")
                {
                    signatureTitle = fromBase64(args[6]);
                }

                if (args[7] != "")
                {
                    signatureDescription = fromBase64(args[7]);
                }

                if (args[8] != "")
                {
                    signatureKind = args[8];
                }

                if (args[9] != "")
                {
                    signatureKindOther = fromBase64(args[9]);
                }

                if (args[10] != "")
                {
                    attachmentsPath = args[10];
                }

                // The twelfth argument is optional: testing is true only when it is exactly
                // "test", so 12 arguments ending in test give true and 11 arguments give false.
                testing = args.Length > 11 && args[11] == "test";
            }
        }
    }
}
