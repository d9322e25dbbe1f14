/*
 * Drives the built ADReportingCLI as a child process and reaches the test domain directly over
 * LDAPS. Run and RunIn return standard output followed by standard error, and RunOnDomain puts the
 * domain, DC and credential switches before the test's own. MakeOU, Add and AddUser create objects
 * through one shared static connection, and Read fetches an attribute back.
 */
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Net;

namespace ADReporting.Tests
{
    /// <summary>Runs the built program as a user does; reads and writes the test domain</summary>
    public static class Cli
    {
        public const string Password = "Passw0rd!2026";
        public const string ConnectionString = "Host=localhost;Username=postgres;Password=" + Password + ";Database=postgres";
        public static readonly string[] Domain = { "/domain:example.test", "/dc:dc1.example.test", "/username:Administrator@example.test", "/password:" + Password };
        /// <summary>
        /// One connection for the whole test process, using simple bind over SSL.
        /// </summary>
        private static readonly LdapConnection Connection = new(new LdapDirectoryIdentifier("dc1.example.test", 636), new NetworkCredential("Administrator@example.test", Password), AuthType.Basic) { SessionOptions = { SecureSocketLayer = true } };

        public static string Run(params string[] args) => RunIn(null, args);

        public static string RunIn(string home, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ADReportingCLI"), args) { RedirectStandardOutput = true, RedirectStandardError = true };
            // Overriding HOME changes where the program finds the user's folders; ProgramTests
            // uses this to locate the log file under a temporary directory.
            if (home != null) start.Environment["HOME"] = home;
            using var process = Process.Start(start);
            // Standard output is read to its end before standard error, and the two are joined in
            // that order.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static string RunOnDomain(params string[] args) => Run(Domain.Concat(args).ToArray());

        public static string MakeOU()
        {
            // Eight hex digits make each OU unique, e.g. OU=T1a2b3c4d,…; callers slice these
            // characters to build unique names.
            var dn = "OU=T" + Guid.NewGuid().ToString("N")[..8] + ",DC=example,DC=test";
            Add(dn, ("objectClass", "organizationalUnit"));
            return dn;
        }

        public static string Add(string dn, params (string Name, string Value)[] attributes)
        {
            var request = new AddRequest(dn);
            // Pairs with the same name merge into one multi-valued attribute, as with a group's
            // several members.
            foreach (var attribute in attributes.GroupBy(a => a.Name))
            {
                request.Attributes.Add(new DirectoryAttribute(attribute.Key, attribute.Select(a => a.Value).ToArray()));
            }
            Connection.SendRequest(request);
            return dn;
        }

        public static string AddUser(string ou, string name, int userAccountControl = 546, string mail = null)
        {
            // ou[3..11] is the T plus the first seven hex digits of the OU name, which keeps
            // sAMAccountName unique across runs; the default 546 creates a disabled account.
            var attributes = new List<(string, string)> { ("objectClass", "user"), ("sAMAccountName", name + ou[3..11]), ("userAccountControl", userAccountControl.ToString()) };
            if (mail != null) attributes.Add(("mail", mail));
            return Add("CN=" + name + "," + ou, attributes.ToArray());
        }

        /// <summary>An attribute's values; null when the object does not exist</summary>
        public static string[] Read(string dn, string attribute)
        {
            try
            {
                var response = (SearchResponse)Connection.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attribute));
                // A missing attribute yields an empty array; a missing object yields null through
                // the NoSuchObject catch.
                return (string[])response.Entries[0].Attributes[attribute]?.GetValues(typeof(string)) ?? new string[0];
            }
            catch (DirectoryOperationException ex) when (ex.Response.ResultCode == ResultCode.NoSuchObject)
            {
                return null;
            }
        }
    }
}
