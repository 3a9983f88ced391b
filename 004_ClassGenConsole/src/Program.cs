/*
 * Runs a code generator from the command line. It takes exactly one configuration file path and
 * builds a ConfigurationFile and a GeneratorMaster from it. Each message the generator raises is
 * echoed to the console and appended to a log file beside the configuration. Failures end the
 * process with a numeric result code.
 */
using System;
using System.IO;
using WelbeRen;

namespace ClassGenConsole
{
    public class Program
    {
        protected static string mLogPathName;

        /// <summary>
        /// Cast to int for the process exit code: OK is 0, ParamError 1, GenError 2.
        /// </summary>
        protected enum ResultCodes { OK, ParamError, GenError}

        public static void Main(string[] aArgs)
        {
            try
            {
                if (aArgs.Length == 0) { Exit(ResultCodes.ParamError, "No arguments provided."); return; }
                if (aArgs.Length > 1) { Exit(ResultCodes.ParamError, "Too many arguments provided."); return; }

                var xPathName = aArgs[0];
                if (!File.Exists(xPathName))
                {
                    // Exit ends the process through Environment.Exit, so execution does not
                    // continue past this call.
                    Exit(ResultCodes.ParamError, "Specified file does not exist: " + xPathName);
                }

                // For example, gen/Model.cfg logs to gen/Model.log; deleting it first means the
                // log holds only this run.
                mLogPathName = Path.ChangeExtension(xPathName, ".log");
                File.Delete(mLogPathName);

                var xConfig = new ConfigurationFile(xPathName, true);
                using (var xMaster = new GeneratorMaster(xConfig, null))
                {
                    xMaster.OnMessage += GeneratorMaster_OnMessage;
                    xMaster.Generate();
                }

                Log();
                Log("Completed");
            }
            catch (Exception E)
            {
                Log(E.Message);
                System.Threading.Thread.Sleep(5000);
                Exit(ResultCodes.GenError);
            }
        }

        private static void Exit(ResultCodes aCode, string aMsg = null)
        {
            if (aMsg != null)
            {
                Console.WriteLine(aMsg);
            }
            Environment.Exit((int)aCode);
        }

        /// <summary>
        /// Appends with CRLF after echoing to the console, and needs mLogPathName already set.
        /// </summary>
        private static void Log(string aMsg = "")
        {
            Console.WriteLine(aMsg);
            File.AppendAllText(mLogPathName, aMsg + "\r\n");
        }

        private static void GeneratorMaster_OnMessage(string aMsg)
        {
            Log(aMsg);
        }


    }
}
