/*
 * Tests reports end to end against one OU built per test class. ReportFixture creates three users,
 * a group and a computer. ReportTests exports them in every format and reads each back as
 * name|mail lines. It then checks object class selection with client-side filter and sort, quick
 * filters by days, and how table actions treat an existing or missing table.
 */
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Npgsql;
using NPOI.SS.UserModel;
using Xunit;

namespace ADReporting.Tests
{
    /// <summary>An OU with three users (two with mail), a group and a computer, made once per run</summary>
    public class ReportFixture
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the OU exists before objects are
        /// added to it.
        /// </summary>
        public readonly string OU = Cli.MakeOU();

        public ReportFixture()
        {
            Cli.AddUser(OU, "alice", mail: "alice@example.test");
            Cli.AddUser(OU, "bob");
            Cli.AddUser(OU, "anna", mail: "anna@example.test");
            Cli.Add("CN=agents," + OU, ("objectClass", "group"), ("sAMAccountName", "agents" + OU[3..11]));
            // A computer's sAMAccountName ends with $.
            Cli.Add("CN=ws01," + OU, ("objectClass", "computer"), ("sAMAccountName", "ws01" + OU[3..11] + "$"));
        }
    }

    public class ReportTests : IClassFixture<ReportFixture>
    {
        private readonly string _ou;

        public ReportTests(ReportFixture fixture)
        {
            _ou = fixture.OU;
        }

        /// <summary>
        /// Puts the fixture's OU in front of every run's arguments.
        /// </summary>
        private string Report(params string[] args) => Cli.RunOnDomain(new[] { "/ou:" + _ou }.Concat(args).ToArray());

        [Theory]
        [InlineData("csv")]
        [InlineData("xls")]
        [InlineData("xlsx")]
        [InlineData("pdf")]
        [InlineData("db")]
        public void Exports_the_report_in_each_format(string format)
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report." + format);
            // The same arguments serve every format; on db runs, the drop action recreates the
            // table each time.
            var output = Report("/columns:Name,Email", "/sort:Name", "/format:" + format, "/file:" + file,
                                "/connectionstring:" + Cli.ConnectionString, "/tablename:report_test", "/tableaction:drop");

            Assert.EndsWith("Done.\n", output);
            // The database keeps column IDs (Email) while files carry captions (E-mail). Bob has
            // no mail, so his second field is empty, and the group and computer are absent without
            // /objects.
            var expected = new[] { format == "db" ? "Name|Email" : "Name|E-mail", "alice|alice@example.test", "anna|anna@example.test", "bob|" };
            Assert.Equal(expected, ReadBack(format, file));
        }

        private static IEnumerable<string> ReadBack(string format, string file)
        {
            switch (format)
            {
                case "csv":
                    return File.ReadAllLines(file, Encoding.UTF8).Select(l => l.Replace(',', '|'));
                case "pdf":
                    // The page's content stream is read as Latin-1, and each literal string drawn
                    // by a Tj operator is taken as one cell, in drawing order.
                    var content = Encoding.Latin1.GetString(new PdfReader(file).GetPageContent(1));
                    var cells = Regex.Matches(content, @"\((.*?)\)\s*Tj").Select(m => m.Groups[1].Value).ToList();
                    // Bob's empty mail cell draws no text, so a blank goes at index 7: header at
                    // 0–1, alice at 2–3, anna at 4–5, bob at 6.
                    cells.Insert(7, "");
                    return cells.Chunk(2).Select(c => string.Join("|", c));
                case "db":
                    using (var connection = new NpgsqlConnection(Cli.ConnectionString))
                    {
                        connection.Open();
                        using var reader = new NpgsqlCommand("SELECT * FROM report_test", connection).ExecuteReader();
                        var rows = new List<string> { reader.GetName(0) + "|" + reader.GetName(1) };
                        while (reader.Read()) rows.Add(reader.GetValue(0) + "|" + reader.GetValue(1));
                        return rows;
                    }
                default:
                    var sheet = WorkbookFactory.Create(file).GetSheetAt(0);
                    // LastRowNum is the zero-based index of the last row, hence the + 1.
                    return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i).GetCell(0) + "|" + sheet.GetRow(i).GetCell(1)).ToList();
            }
        }

        [Fact]
        public void Selects_object_classes_then_filters_and_sorts()
        {
            var file = Path.GetTempFileName();
            // The filter keeps agents, alice, anna and ws01, and DESC reverses their order; bob is
            // filtered out.
            Report("/objects:users,groups,computers", "/columns:Name", "/filter:Name LIKE 'a%' OR Name = 'ws01'", "/sort:Name DESC", "/format:csv", "/file:" + file);
            Assert.Equal(new[] { "Name", "ws01", "anna", "alice", "agents" }, File.ReadAllLines(file));
        }

        [Fact]
        public void Quick_filter_selects_by_days()
        {
            var file = Path.GetTempFileName();
            // Users the fixture created within the last day match, sorted by name.
            Report("/columns:Name", "/sort:Name", "/quickfilter:RecentlyCreated", "/quickfilterparams:1", "/format:csv", "/file:" + file);
            Assert.Equal(new[] { "Name", "alice", "anna", "bob" }, File.ReadAllLines(file));
            // No test user has logged on, so only the header is written.
            Report("/columns:Name", "/quickfilter:LastLogonLessThanNDays", "/quickfilterparams:1", "/format:csv", "/file:" + file);
            Assert.Equal(new[] { "Name" }, File.ReadAllLines(file));
        }

        [Fact]
        public void Table_actions_refuse_an_existing_or_missing_table()
        {
            // The table name comes from the OU's hex digits, so it is unique per run.
            var table = "t" + _ou[4..12];
            var database = new[] { "/columns:Name", "/format:db", "/connectionstring:" + Cli.ConnectionString, "/tablename:" + table };
            // With none, no DDL runs, so inserting into the absent table fails with PostgreSQL's
            // undefined-table code.
            Assert.Contains("Error: 42P01: relation \"" + table + "\" does not exist", Report(database.Append("/tableaction:none").ToArray()));
            Assert.EndsWith("Done.\n", Report(database.Append("/tableaction:create").ToArray()));
            // With no /tableaction, the run refuses the now-existing table with the
            // duplicate-table code, as Fail does.
            Assert.Contains("Error: 42P07: relation \"" + table + "\" already exists", Report(database));
        }
    }
}
