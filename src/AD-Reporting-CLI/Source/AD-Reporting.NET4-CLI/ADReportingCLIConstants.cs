/*
 * Holds the module name as a shared string constant.
 */
namespace ADReportingCLI
{
    public class ADReportingCLIConstants
    {
        public const string MODULE = "ADReporting";
    }
}
