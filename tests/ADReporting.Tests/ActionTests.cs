/*
 * Runs the CLI's actions against a live test domain and checks their effect through LDAP reads.
 * Each action case builds a fresh OU with three users and a group, narrows the report to two users
 * with a data filter, and asserts that exactly those two changed. Further tests check the failure
 * count for a move to a missing OU and that saved schedules run by name.
 */
using Xunit;

namespace ADReporting.Tests
{
    public class ActionTests
    {
        [Theory]
        [InlineData("enable")]
        [InlineData("disable")]
        [InlineData("delete")]
        [InlineData("move")]
        [InlineData("addtogroup")]
        [InlineData("removefromgroup")]
        [InlineData("removefromallgroups")]
        [InlineData("setexpirydate")]
        public void Action_changes_the_reported_objects_only(string action)
        {
            var ou = Cli.MakeOU();
            // userAccountControl 546 is 512 (normal account) + 32 (no password required) + 2
            // (disabled), and 544 lacks the disabled bit. Enable starts from disabled users so its
            // change shows; every other action starts from enabled ones.
            var users = new[] { "temp1", "temp2", "keep" }.Select(n => Cli.AddUser(ou, n, action == "enable" ? 546 : 544)).ToArray();
            // For addtogroup the group starts empty; for the other actions it holds all three
            // users, so removal can be seen.
            var group = action == "addtogroup" ? Cli.Add("CN=g," + ou, ("objectClass", "group"))
                : Cli.Add("CN=g," + ou, users.Select(u => ("member", u)).Append(("objectClass", "group")).ToArray());
            var destination = Cli.MakeOU();
            // Move takes the destination OU, setexpirydate takes a date, and the group actions
            // take the group's DN.
            var parameter = action == "move" ? destination : action == "setexpirydate" ? "2030-01-02" : group;

            // The LIKE filter runs after the search, so keep is read but left out of the action.
            var output = Cli.RunOnDomain("/ou:" + ou, "/columns:Name", "/filter:Name LIKE 'temp%'", "/action:" + action, "/actionparam:" + parameter);

            Assert.Contains("Objects: 2\nSucceeded: 2\nFailed: 0", output);
            // One check per action; removefromgroup and removefromallgroups share the default
            // branch. The expiry check compares against the date's local-time FILETIME.
            Func<string, bool> changed = action switch
            {
                "enable" => dn => (int.Parse(Cli.Read(dn, "userAccountControl")[0]) & 2) == 0,
                "disable" => dn => (int.Parse(Cli.Read(dn, "userAccountControl")[0]) & 2) == 2,
                "delete" => dn => Cli.Read(dn, "cn") == null,
                "move" => dn => Cli.Read(dn.Replace(ou, destination), "cn") != null,
                "addtogroup" => dn => Cli.Read(group, "member").Contains(dn),
                "setexpirydate" => dn => Cli.Read(dn, "accountExpires")[0] == new DateTime(2030, 1, 2).ToFileTime().ToString(),
                _ => dn => !Cli.Read(group, "member").Contains(dn),
            };
            // Both temp users must have changed and keep must not.
            Assert.True(changed(users[0]) && changed(users[1]) && !changed(users[2]));
        }

        [Fact]
        public void Refused_action_counts_and_prints_the_failed_objects()
        {
            var ou = Cli.MakeOU();
            var users = new[] { "temp1", "temp2" }.Select(n => Cli.AddUser(ou, n)).ToArray();
            var output = Cli.RunOnDomain("/ou:" + ou, "/columns:Name", "/sort:Name", "/action:move", "/actionparam:OU=Missing,DC=example,DC=test");
            // Sorting by Name lists the failed DNs as temp1 then temp2, matching the joined array.
            Assert.Contains("Objects: 2\nSucceeded: 0\nFailed: 2\nFailed objects: " + string.Join(",", users), output);
        }

        [Fact]
        public void Schedules_run_by_name()
        {
            var ou = Cli.MakeOU();
            // Created enabled, so the schedule's disable action turns them into 546.
            var users = new[] { "temp1", "temp2" }.Select(n => Cli.AddUser(ou, n, 544)).ToArray();
            var file = Path.GetTempFileName();
            var query = $"<QueryInfo><OUs><string>{ou}</string></OUs><ColumnsIDs>Name,Email</ColumnsIDs><ObjectClasses>Users</ObjectClasses>"
                + "<DomainName>example.test</DomainName><DCs><string>dc1.example.test</string></DCs><Username>Administrator@example.test</Username>"
                + $"<Password>{Cli.Password}</Password><DataSort>Name DESC</DataSort></QueryInfo>";
            // The settings file goes beside the CLI executable and holds an export schedule and a
            // report schedule over the same query.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "SchedulerSettings.xml"),
                "<SchedulerSettings xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Schedules>"
                + $"<Schedule xsi:type=\"ExportSchedule\"><Name>Export</Name>{query}<ExportInfo xsi:type=\"CSVExportInfo\"><FilePath>{file}</FilePath></ExportInfo></Schedule>"
                + $"<Schedule xsi:type=\"ReportSchedule\"><Name>Report</Name>{query}<Actions><Action xsi:type=\"DisableAction\" /></Actions></Schedule>"
                + "</Schedules></SchedulerSettings>");

            // The lower-case export finds the schedule named Export.
            Assert.EndsWith("Done.\n", Cli.Run("/schedule:export"));
            var csv = File.ReadAllText(file);
            // An equivalent direct run overwrites the same file, so equal text shows the schedule
            // wrote the same report.
            Cli.RunOnDomain("/ou:" + ou, "/columns:Name,Email", "/sort:Name DESC", "/format:csv", "/encoding:ascii", "/file:" + file);
            Assert.Equal(csv, File.ReadAllText(file));
            // REPORT in upper case also finds the schedule named Report.
            Assert.Contains("Objects: 2\nSucceeded: 2", Cli.Run("/schedule:REPORT", "/log"));
            Assert.All(users, dn => Assert.Equal("546", Cli.Read(dn, "userAccountControl")[0]));
            Assert.Contains("The schedule 'x' was not found.", Cli.Run("/schedule:x"));
        }
    }
}
