/*
 * Appends timestamped, level-tagged lines to the file named by FilePath. Info and Error both pass
 * through Write, which does nothing until that path is set.
 */
using System;
using System.IO;

namespace ADCommon.Tracing
{
    public static class Logger
    {
        /// <summary>
        /// The log file; nothing is written while it is not set
        /// </summary>
        public static string FilePath { get; set; }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(Exception exception, string source)
        {
            Write("ERROR", source + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            if (string.IsNullOrEmpty(FilePath)) return;
            // Creates the folder first, so a path inside a missing directory still works; a
            // relative path resolves against the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
        }
    }
}
