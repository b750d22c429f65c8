/*
 * Reads up to three positional command-line arguments: the first turns on no-GUI mode when it is
 * exactly "NoGui", the second gives TaxNo and the third Appid, and the word "NoValue" in either
 * slot leaves that property null.
 */
using System;
using System.Diagnostics;

namespace AutoUpdate.Utils
{
    class StartupParameters
    {
        public bool NoGui { get; private set; }
        public string TaxNo { get; private set; }
        public string Appid { get; private set; }

        public StartupParameters(string[] args)
        {
            // With no arguments all properties keep their defaults: NoGui false, TaxNo and Appid
            // null.
            if (args.Length <= 0)
            {
                return;
            }

            if (args.Length >= 1 && args[0].Equals("NoGui"))//NoGui
            {
                Trace.TraceInformation("NoGui mod");
                NoGui = true;
            }

            // The checks are case-sensitive; for example {"NoGui", "NoValue", "abc"} gives NoGui
            // true, TaxNo null and Appid "abc".
            if (args.Length >= 2 && !args[1].Equals("NoValue"))//TaxNo
            {
                Trace.TraceInformation("TaxNo: {0}", args[1]);
                TaxNo = args[1];
            }

            if (args.Length >= 3 && !args[2].Equals("NoValue"))//AppID
            {
                Trace.TraceInformation("AppID: {0}", args[2]);
                Appid = args[2];
            }
        }
    }
}
