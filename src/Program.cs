/*
 * Reads optional "-logfile" and "-delay" arguments, waits if asked, then ends every running
 * process with either of two fixed names, logging each step. LogToFileAndETW is the single logging
 * path: it appends a timestamped line when a file name was given and also writes an ETW event.
 * Parsing runs first so LogFileName is set before anything is logged.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Threading;

namespace CloseEnduranceGamingProcess
{
    class Program
    {
        static EventProvider ETW = new EventProvider(new Guid("{402955b8-0543-48f0-852d-c71c439bcf23}"));
        /// <summary>
        /// Empty means file logging is off.
        /// </summary>
        static string LogFileName = "";
        /// <summary>
        /// Seconds to wait before killing; stays 0 when absent or unparsable.
        /// </summary>
        static int Delay = 0;

        public static void LogToFileAndETW(string msg)
        {
            if (LogFileName != "")
            {
                // The writer is disposed after each message, so every line reaches the file at
                // once.
                using (StreamWriter file = (!File.Exists(LogFileName)) ? File.CreateText(LogFileName) : File.AppendText(LogFileName))
                {
                    file.WriteLine(String.Format("{0} : {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg));
                }
            }
            if (ETW != null)
            {
                ETW.WriteMessageEvent(msg);
            }
        }

        static void Main(string[] args)
        {
            if (args.Length >0)
            {
                for (int i=0;i<args.Length;i++)
                {
                    switch(args[i])
                    {
                        case "-logfile":
                            // Consumes the next argument as the value; a trailing flag with no
                            // value is ignored.
                            i++;
                            if (i < args.Length)
                            {
                                LogFileName = args[i];
                            }
                            break;

                        case "-delay":
                            i++;
                            if (i < args.Length)
                            {
                                // On failure TryParse sets Delay to 0, so "-delay abc" means no
                                // wait.
                                int.TryParse(args[i], out Delay);
                            }
                            break;
                    }
                }
            }

            if (Delay > 0)
            {
                // Converts seconds to milliseconds; checked throws instead of wrapping above
                // 2147483 seconds.
                Thread.Sleep(checked(1000 * Delay));
            }

            LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : ENTER"));
            foreach (var process in Process.GetProcessesByName("EnduranceGamingProcess"))
            {
                LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : attempting to kill {0}", process.Id));
                // A failed kill is logged and the loop goes on to the next process.
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : exception during kill/EGP : {0}", e.Message));
                }
            }
            foreach (var process in Process.GetProcessesByName("EnduranceGamingProcess-UR"))
            {
                LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : attempting to kill {0}", process.Id));
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    // The EGP-UR tag tells this failure apart from the first loop's.
                    LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : exception during kill/EGP-UR : {0}", e.Message));
                }
            }
            LogToFileAndETW(String.Format("CloseEnduranceGamingProcess : EXIT"));
        }
    }
}
