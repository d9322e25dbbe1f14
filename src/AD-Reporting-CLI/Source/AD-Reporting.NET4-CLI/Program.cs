/*
 * Console entry point. It sets the culture, rejects extra arguments given beside a schedule,
 * parses the switches, optionally points the logger at a file, loads the column settings and hands
 * everything to CommandLineManager. Any exception is logged, its message is written to standard
 * error and the exit code is set to 1; success sets 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ADCommon.Tracing;
using ADReportingCLI.CommandLine;
using ADReportingCLI.Properties;
using ADReportingLib.Configuration;
using ADReportingLib.Helpers;

namespace ADReportingCLI
{
    class Program
    {
        static void Main()
        {
            try
            {
                Utilities.IsFullVersion = true;
                // The culture is set before parsing so that help and error messages use the
                // configured default language; /lang replaces it only later.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.DefaultLanguage);
                // The first element is the program path, and it counts in the argument checks
                // below.
                var args = Environment.GetCommandLineArgs();

                if (IsOtherArgExist(args))
                {
                    Console.WriteLine(Resources.ErrorOtherArgsNotAllowed);
                    return;
                }
               
                var cla = CommandLineArgs.Parse(args);

                if (cla == null)
                {
                    Console.WriteLine(Resources.Help);
                    return;
                }

                if (cla.EnableLogging)
                {
                    // The log file lives under the user's Documents folder, and the Create option
                    // makes that folder if it is missing.
                    var pathLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), Settings.Default.LogPath);
                    pathLog = Path.Combine(pathLog, Settings.Default.LogFileName);
                    Logger.FilePath = pathLog;
                    Logger.Info("The file path is :" + pathLog);
                }

                Logger.Info("Application starting..");
                Logger.Info("Command line arguments: " + string.Join(" ", args));

                if (!string.IsNullOrEmpty(cla.Language))
                {
                    Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(cla.Language);
                }

                var columnsSettings = ColumnsSettings.Load(Utilities.GetFullPathRelativeToAssembly(Settings.Default.ColumnsSettingsFilePath));

                CommandLineManager.ExecuteCommandLineArgs(cla, columnsSettings);

                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"Main");
                // Write adds no trailing newline after the message.
                Console.Error.Write("{0}: {1}", Resources.Error, ex.Message);
                Environment.ExitCode = 1;
            }

            // This line runs on both the success and the failure path.
            Logger.Info("Application exiting..");
        }

        /// <summary>
        /// Check whether more Argument is typed with schedule parameter
        /// </summary>
        /// <param name="args">Console parameters</param>
        /// <returns>True or False</returns>
        static bool IsOtherArgExist(IEnumerable<string> args)
        {
            var isExist = false;
            var list = args.ToList();

            // The match is a case-insensitive substring test, so any argument containing /schedule
            // triggers the check. Counting the program path, up to two arguments pass, and three
            // pass only when one is exactly /log, compared case-sensitively. Example: tool.exe
            // /schedule:Nightly /log passes, but /LOG in its place is rejected.
            if (list.Any(str => str.Contains("/schedule", StringComparison.OrdinalIgnoreCase)))
            {
                if (list.Count > 3) isExist = true;
                else if (list.Count == 3)
                {
                    isExist = !list.Contains("/log");
                }
            }
            return isExist;
        }


    }
}
