/*
 * Adds a string Contains that takes a StringComparison and is true when toCheck occurs anywhere.
 */
using System;

namespace ADReportingCLI
{
    public static class Extension
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source.IndexOf(toCheck, comp) >= 0;
        }
    }
}
