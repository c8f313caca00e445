using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using solvetra.classes;
using solvetra.classes.Helpers;
using solvetra.projects.eDelivery;

namespace solvetra.ParamsParser
{
    /// <summary>
    /// Reads the eDelivery command line by fixed position; args[0] is the command name.
    /// </summary>
    class EDeliveryParser : AbstractParser
    {
        protected int argumentsExpectedCount { get; private set; } = 12;
        public bool ChangeContext { get; set; }
        
        public EDeliveryModel Model { get; private set; }

        public EDeliveryParser()
        {
            Model = new EDeliveryModel();
        }

        public override void parse(string[] args)
        {
            // With fewer than 12 arguments nothing is parsed and Model keeps its defaults.
            // Arguments after index 11 are ignored.
            if (args.Length >= argumentsExpectedCount)
            {
                int argIndex = 1;

                // Indices 1 to 3 follow the same layout as parseCommonArguments: result file,
                // ePUAP login, Base64 password.
                if (args[argIndex] != "")
                {
                    LogWriter.ResultFilePath = args[argIndex];
                    logDirectory = args[argIndex];
                }

                argIndex++;

                if (args[argIndex] != "")
                {
                    epuapLogin = args[argIndex];
                }


                argIndex++;

                if (args[argIndex] != "")
                {
                    epuapPass = fromBase64(args[argIndex]);
                }


                argIndex++;

                if (args[argIndex] != "")
                {
                    Model.AddressUri = args[argIndex];
                }


                argIndex++;

                if (args[argIndex] != "")
                {
                    // AddressDescription, Topic, Message and Symbol arrive Base64-encoded, while
                    // AddressUri and CaseIdentifier are used as given.
                    Model.AddressDescription = fromBase64(args[argIndex]);
                }

                argIndex++;

                if (args[argIndex] != "")
                {
                    Model.CaseIdentifier = args[argIndex];
                }

                argIndex++;
                // args[7] is skipped, so Topic is read from index 8, Message from 9, the
                // attachments folder from 10 and Symbol from 11.
                argIndex++;

                if(args[argIndex] != "")
                {
                    Model.Topic = fromBase64(args[argIndex]);
                }

                argIndex++;

                if (args[argIndex] != "")
                {
                    Model.Message = fromBase64(args[argIndex]);
                }

                argIndex++;
                if (args[argIndex] != "")
                {
                    try
                    {
                        // Only files directly inside the folder are taken, not those in
                        // subfolders. An unreadable folder is logged and leaves an empty list,
                        // while an empty argument leaves Attachments untouched.
                        Model.Attachments = System.IO.Directory.GetFiles(args[argIndex].Trim()).ToList();
                    }
                    catch (Exception ex)
                    {
                        new LogWriter("eDelivery attachments folder cannot be read: " + ex.Message, false);
                        Model.Attachments = new List<string>();
                    }
                }

                argIndex++;
                if (args[argIndex] != "")
                {
                    Model.Symbol = fromBase64(args[argIndex]);
                }
            }
            else
            {
                new LogWriter(
                    "eDelivery should run with parameters count: " + argumentsExpectedCount +
                    ", parameters received: " + args.Length, false);
            }
        }
    }
}
