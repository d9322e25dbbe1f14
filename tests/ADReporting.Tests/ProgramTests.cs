/*
 * Checks the CLI's argument handling by running it. The tests cover usage text with no arguments
 * or /?, the rule that /schedule stands alone, one error message per missing or invalid argument,
 * and a log file that is appended only when /log is given.
 */
using Xunit;

namespace ADReporting.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData]
        [InlineData("/?")]
        public void Prints_usage(params string[] args)
        {
            Assert.Contains("Usage: ADReportingCLI", Cli.Run(args));
        }

        [Fact]
        public void Schedule_refuses_other_arguments()
        {
            Assert.Contains("No other arguments are allowed with /schedule", Cli.Run("/schedule:x", "/domain:d"));
        }

        /// <summary>
        /// Each case adds the argument the previous one lacked, so the cases also fix the order of
        /// the checks; only the last reaches a domain, where the wrong password fails the bind.
        /// </summary>
        [Theory]
        [InlineData("/columns:Name", "The domain is missing")]
        [InlineData("/domain:d /columns:Name", "The organizational unit is missing")]
        [InlineData("/domain:d /ou:o", "The columns (/columns) or a preset (/preset) are missing")]
        [InlineData("/domain:d /ou:o /preset:x", "The preset 'x' does not exist")]
        [InlineData("/domain:d /ou:o /columns:Name /quickfilter:x", "The quick filter 'x' is not valid")]
        [InlineData("/domain:d /ou:o /columns:Name /quickfilter:InactiveDays", "The quick filter's number of days is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /quickfilter:InactiveDays /quickfilterparams:0", "The quick filter's number of days must be one whole number above 0")]
        [InlineData("/domain:d /ou:o /columns:Name,x", "The column 'x' does not exist")]
        [InlineData("/domain:d /ou:o /columns:Name", "The export format (/format) or an action (/action) is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /format:csv", "The file name is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /format:db", "The connection string is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /format:db /connectionstring:x", "The table name is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /action:move", "The action parameter is missing")]
        [InlineData("/domain:d /ou:o /columns:Name /action:setexpirydate /actionparam:x", "The action parameter is not a valid date")]
        [InlineData("/domain:example.test /dc:dc1.example.test /username:Administrator@example.test /password:wrong /ou:o /columns:Name /action:delete", "The supplied credential is invalid")]
        public void Prints_the_error_of_bad_arguments(string args, string message)
        {
            // Arguments are split on spaces, so no value in these cases can contain one.
            Assert.Contains("Error: " + message, Cli.Run(args.Split(' ')));
        }

        [Fact]
        public void Log_appends_the_run_to_the_log_file()
        {
            // A fresh home keeps this log file apart from other runs.
            var home = Directory.CreateTempSubdirectory().FullName;
            Cli.RunIn(home, "/log", "/?");
            var log = File.ReadAllText(Path.Combine(home, "Documents", "ADReporting", "ADReportingCLI.log"));
            // (?s) lets the dot cross lines; the log must hold the start, the arguments and the
            // exit, in that order.
            Assert.Matches("(?s)Application starting.*/log /\\?.*Application exiting", log);
            Cli.RunIn(home, "/?");
            // A run without /log leaves the file's text unchanged.
            Assert.Equal(log, File.ReadAllText(Path.Combine(home, "Documents", "ADReporting", "ADReportingCLI.log")));
        }
    }
}
