using System;
using System.Reflection;

namespace ShredIM3
{
    using U = AppGlobalCommon;

    class AppGlobalCommon
    {
        private AppGlobalCommon() { }

        public AppGlobalCommon(AppMain _appMain)
        {
            m_appMain = _appMain;
            emitAppBanner();
        }

        public static readonly string AppName
            = System.IO.Path.GetFileNameWithoutExtension(
                Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Ends the process with Environment.Exit, so no caller continues past a call to it, and
        /// Main's closing line is not printed; the exit code is 3 unless another is passed.
        /// </summary>
        void abortApp(string _detail = null, int _exitCode = 3)
        {
            string _sAbortMsg = "Syntax: ShredIM3 <IM3_file_specification> [/o <output_directory_path>]";
            if (!String.IsNullOrWhiteSpace(_detail)) {
                _sAbortMsg += Environment.NewLine + _detail;
            }

            U.CDPrint("{0}", _sAbortMsg);
            Environment.Exit(_exitCode);
        }

        void emitAppBanner()
        {
            Assembly assy = Assembly.GetExecutingAssembly();
            Version version = assy.GetName().Version;
            U.CDPrint("{0} v{1}", U.AppName, version.ToString());
            U.CDPrint(((AssemblyCopyrightAttribute)Attribute
                .GetCustomAttribute(assy, typeof(AssemblyCopyrightAttribute), false))
                .Copyright);
        }

        public static readonly String CRLF = Environment.NewLine;

        public static void CDPrint(string _fmt, params object[] _params)
        {
            Console.WriteLine(_fmt, _params);
        }

        public void Run(string[] _args)
        {
            if (_args.Length == 0) {
                abortApp();
            }

            m_appMain.IM3FileSpec = _args[0];
            int iArg = 1;
            string sArgKey = null;

            // After the input path, arguments come in key/value pairs: a key is '/' or '-'
            // followed by a name, and the next argument is its value. For "in.im3 -o out", sArgKey
            // becomes "o" and then OutDir becomes "out".
            for (; iArg < _args.Length;  ++iArg) {
                string sArg = _args[iArg];

                if (null == sArgKey) {
                    if (sArg.Length < 2 || (sArg[0] != '/' && sArg[0] != '-')) {
                        abortApp(String.Format("Invalid parameter: {0}", sArg));
                    }

                    sArgKey = sArg.Substring(1);
                    continue;
                }

                // Only the key "o" is known; any other key fails here when its value arrives, and
                // the message names that value, not the key.
                switch (sArgKey) {
                    case "o":
                        m_appMain.OutDir = sArg;
                        sArgKey = null;
                        continue;
                }

                abortApp(String.Format("Invalid parameter: {0}", sArg));
            }

            // A key with no value after it, such as a trailing "/o", aborts here.
            if (null != sArgKey) {
                abortApp(String.Format("Missing value for parameter: -{0}", sArgKey));
            }

            m_appMain.Launch();

            return;
        }

        AppMain m_appMain;
    }
}
