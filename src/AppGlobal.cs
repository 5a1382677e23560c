/*
 * Runs the program inside a try block: AppGlobalCommon parses the arguments and launches an
 * AppMain, which sits in a using block so its files close on any exit path. Any exception is
 * printed to the console with its source, data, stack trace and inner chain, and then a closing
 * line is printed.
 */
using System;

namespace ShredIM3
{
    using U = AppGlobalCommon;

    class AppGlobal
    {
        static void Main(string[] args)
        {
            try
            {
                using (AppMain appMain = new AppMain()) {
                    AppGlobalCommon app = new AppGlobalCommon(appMain);
                    app.Run(args);
                }

            } catch (Exception ex) {
                U.CDPrint("Exception: {0}", ex.Message);
                U.CDPrint(" Source:  " + ex.Source);
                emitExceptionData(ex.Data);
                U.CDPrint(" Stack trace:");
                U.CDPrint(ex.StackTrace);

                // Walks the InnerException chain to its end, printing each level in the same
                // layout as the outer exception.
                for (Exception ix = ex.InnerException;  ix != null;  ix = ix.InnerException) {
                    U.CDPrint("Inner exception: {0}", ix.Message);
                    U.CDPrint(" Source:  " + ix.Source);
                    emitExceptionData(ix.Data);
                    U.CDPrint(" Stack trace:");
                    U.CDPrint(ix.StackTrace);
                }
            }

            U.CDPrint("{0} ends", U.AppName);
        }

        /// <summary>
        /// Prints each key/value pair of an exception's Data dictionary under a header; a null or
        /// empty dictionary prints nothing.
        /// </summary>
        static void emitExceptionData(System.Collections.IDictionary _dict)
        {
            if (_dict != null && _dict.Count > 0) {
                U.CDPrint(" Exception data:");
                foreach (System.Collections.DictionaryEntry _de in _dict) {
                    U.CDPrint("  {0}: {1}", _de.Key, _de.Value);
                }
            }
        }
    }
}
