using System.IO;

namespace ADReportingLib.Helpers
{
    public static class Utilities
    {
        public static bool IsFullVersion { get; set; }

        /// <summary>
        /// The full path of a file beside this assembly
        /// </summary>
        public static string GetFullPathRelativeToAssembly(string path)
        {
            // The path is relative to the library's folder, not the working directory;
            // Path.Combine returns a rooted path unchanged.
            return Path.Combine(Path.GetDirectoryName(typeof(Utilities).Assembly.Location), path);
        }
    }
}
