/*
 * Builds report tables from Active Directory over LDAP. Connect binds to the first server that
 * answers. GetData then uses that bound connection to turn the query's object classes and quick
 * filter into one LDAP filter, pages a subtree search under each OU, and converts each attribute
 * into a typed cell. Rows collect in a DataTable with a hidden DN column, and the query's data
 * filter and sort are applied afterwards, on the client, through a DataView. The password-expiry
 * quick filters make one extra base search for the domain's maxPwdAge on the same connection.
 */
using System;
using System.Data;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using ADReportingLib.Configuration;
using ADReportingLib.Data.Filtering;

namespace ADReportingLib.ActiveDirectory
{
    /// <summary>
    /// Reads the objects that a QueryInfo selects from Active Directory through LDAP
    /// </summary>
    public static class ADQuery
    {
        #region Constants
        /// <summary>The hidden column of each object's DN</summary>
        public const string DNColumn = "distinguishedName";
        /// <summary>
        /// Used when no username is given; the connection then binds without SSL using the
        /// library's default authentication.
        /// </summary>
        private const int LdapPort = 389;
        private const int LdapsPort = 636;
        /// <summary>
        /// Entries asked of the server per page; GetData keeps requesting pages until the cookie
        /// comes back empty.
        /// </summary>
        private const int PageSize = 500;
        /// <summary>
        /// LDAP client error code for a server that cannot be reached; only this error moves
        /// Connect on to the next candidate.
        /// </summary>
        private const int ServerDown = 81;
        #endregion

        #region Methods
        /// <summary>Binds to the first of the DCs that answers, else to the domain</summary>
        public static LdapConnection Connect(QueryInfo queryInfo)
        {
            // Candidates are the listed DCs in order, then the domain name itself; with no DCs
            // configured, the domain name is the only one tried.
            var servers = (queryInfo.DCs ?? new string[0]).Concat(new[] { queryInfo.DomainName }).ToArray();
            // The loop has no bound: it ends by returning a bound connection or by the exception
            // from the last candidate.
            for (var i = 0; ; i++)
            {
                var connection = new LdapConnection(new LdapDirectoryIdentifier(servers[i], string.IsNullOrEmpty(queryInfo.Username) ? LdapPort : LdapsPort));
                connection.SessionOptions.ProtocolVersion = 3;
                // Referrals are not followed, so objects the DC refers to another server for are
                // left out.
                connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                // A zero or negative timeout leaves the library default in place.
                if (queryInfo.ClientTimeout > 0)
                {
                    connection.Timeout = TimeSpan.FromSeconds(queryInfo.ClientTimeout);
                }
                if (!string.IsNullOrEmpty(queryInfo.Username))
                {
                    // A username switches to SSL with simple bind, so the password travels inside
                    // the TLS session; without one, the default authentication uses the process's
                    // own identity.
                    connection.SessionOptions.SecureSocketLayer = true;
                    connection.AuthType = AuthType.Basic;
                    connection.Credential = new NetworkCredential(queryInfo.Username, queryInfo.Password);
                }
                try
                {
                    // Any bind error other than server-down, or server-down on the last candidate,
                    // reaches the caller; server-down on an earlier candidate disposes this
                    // connection and tries the next one.
                    connection.Bind();
                    return connection;
                }
                catch (LdapException ex) when (ex.ErrorCode == ServerDown && i < servers.Length - 1)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>The report: a column per column ID, a row per object, filtered and sorted</summary>
        public static DataView GetData(QueryInfo queryInfo, ColumnsSettings columnsSettings, LdapConnection connection)
        {
            // IDs are split on commas without trimming, and their order becomes the column order
            // of the table and of every export.
            var columns = queryInfo.ColumnsIDs.Split(',').Select(columnsSettings.GetColumnByID).ToArray();
            var table = new DataTable();
            foreach (var column in columns)
            {
                // The column name is the ID, which data filters and sorts refer to, and the
                // caption is the header text of file exports. Date and FileTime columns both hold
                // DateTime. A repeated ID throws here.
                table.Columns.Add(column.ID, column.Type == ColumnType.Text ? typeof(string) : typeof(DateTime)).Caption = column.Name;
            }
            // Hidden mapping keeps the DN with each row while Exporter leaves it out of every
            // output.
            table.Columns.Add(DNColumn).ColumnMapping = MappingType.Hidden;

            // Example: Users with RecentlyCreated gives
            // (&(|(&(objectCategory=person)(objectClass=user)))(whenCreated>=…)); with no quick
            // filter the AND holds only the class clause.
            var filter = "(&" + GetObjectClassFilter(queryInfo.ObjectClasses) + GetQuickFilter(queryInfo, connection) + ")";
            var attributes = columns.Select(c => c.Attribute).Concat(new[] { DNColumn }).ToArray();
            // Each OU is searched on its own and rows are appended in OU order, so an object under
            // two listed OUs, such as nested ones, yields two rows.
            foreach (var ou in queryInfo.OUs)
            {
                var request = new SearchRequest(ou.Trim(), filter, SearchScope.Subtree, attributes);
                // A fresh paging control per OU, so each search starts at its first page.
                var paging = new PageResultRequestControl(PageSize);
                request.Controls.Add(paging);
                PageResultResponseControl page;
                do
                {
                    var response = (SearchResponse)connection.SendRequest(request);
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        var row = table.NewRow();
                        foreach (var column in columns)
                        {
                            row[column.ID] = GetValue(entry, column);
                        }
                        row[DNColumn] = entry.DistinguishedName;
                        table.Rows.Add(row);
                    }
                    // The server's cookie is copied into the same request control, so the next
                    // SendRequest continues after this page; a missing control or an empty cookie
                    // ends the loop.
                    page = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                    paging.Cookie = page?.Cookie;
                } while (page != null && page.Cookie.Length > 0);
            }

            // Filter and sort use DataView expression syntax over column IDs and run only after
            // all pages are read, so the search itself returns every matching object.
            return new DataView(table, queryInfo.DataFilter, queryInfo.DataSort, DataViewRowState.CurrentRows);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// A missing or empty attribute gives DBNull, which Exporter writes as an empty string.
        /// Multi-valued text is joined with semicolons; dates use only the first value.
        /// </summary>
        private static object GetValue(SearchResultEntry entry, Column column)
        {
            var attribute = entry.Attributes[column.Attribute];
            if (attribute == null || attribute.Count == 0) return DBNull.Value;
            var values = (string[])attribute.GetValues(typeof(string));

            switch (column.Type)
            {
                case ColumnType.Date:
                    // Generalized time of the form yyyyMMddHHmmss.0Z is cut to its 14 digits and
                    // read as UTC; AssumeUniversal without AdjustToUniversal returns it converted
                    // to local time.
                    return DateTime.ParseExact(values[0].Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                case ColumnType.FileTime:
                    var fileTime = long.Parse(values[0]);
                    // Both 0 and long.MaxValue mark a time that was never set, such as an account
                    // that never expires, and become empty cells.
                    if (fileTime == 0 || fileTime == long.MaxValue) return DBNull.Value;
                    return DateTime.FromFileTime(fileTime);
                default:
                    return string.Join("; ", values);
            }
        }

        /// <summary>
        /// Flags are ORed together. Users also need objectCategory=person because AD computer
        /// objects carry objectClass=user as well.
        /// </summary>
        private static string GetObjectClassFilter(ObjectClass objectClasses)
        {
            var filter = "(|";
            if (objectClasses.HasFlag(ObjectClass.Users)) filter += "(&(objectCategory=person)(objectClass=user))";
            if (objectClasses.HasFlag(ObjectClass.Computers)) filter += "(objectClass=computer)";
            if (objectClasses.HasFlag(ObjectClass.Groups)) filter += "(objectClass=group)";
            return filter + ")";
        }

        private static string GetQuickFilter(QueryInfo queryInfo, LdapConnection connection)
        {
            if (queryInfo.QuickFilter == null) return string.Empty;

            // Days come from the first parameter; with none, days is 0 and past, now and future
            // coincide.
            var days = queryInfo.QuickFilterParameters != null && queryInfo.QuickFilterParameters.Length > 0
                ? Convert.ToInt32(queryInfo.QuickFilterParameters[0]) : 0;
            var now = DateTime.UtcNow;
            var past = now.AddDays(-days);
            var future = now.AddDays(days);
            // FILETIME ticks of 100 ns since 1601 UTC, the form in which lockoutTime,
            // lastLogonTimestamp, pwdLastSet and accountExpires are compared.
            var pastFileTime = past.ToFileTimeUtc();

            switch (queryInfo.QuickFilter.Value)
            {
                case QuickFilterType.RecentlyCreated:
                    // whenCreated and whenChanged hold generalized time, so these compare a UTC
                    // string; past is UTC, which makes the literal Z correct.
                    return "(whenCreated>=" + past.ToString("yyyyMMddHHmmss.0Z") + ")";
                case QuickFilterType.RecentlyModified:
                    return "(whenChanged>=" + past.ToString("yyyyMMddHHmmss.0Z") + ")";
                // A password expires at pwdLastSet plus maxPwdAge, so expiring within the next
                // days means pwdLastSet lies between now and future, each minus that age; with a
                // 42-day age and 7 days, passwords set 42 to 35 days ago match.
                case QuickFilterType.PasswordsExpireinDays:
                    var maxPasswordAge = GetMaxPasswordAge(queryInfo, connection);
                    return Between("pwdLastSet", now - maxPasswordAge, future - maxPasswordAge);
                case QuickFilterType.LockedOutForDays:
                    return "(lockoutTime>=" + pastFileTime + ")";
                case QuickFilterType.InactiveDays:
                    // Unlike LastLogonMoreThanNDays, this also matches objects with no
                    // lastLogonTimestamp at all.
                    return "(|(lastLogonTimestamp<=" + pastFileTime + ")(!(lastLogonTimestamp=*)))";
                case QuickFilterType.Expired:
                    return Between("accountExpires", past, now);
                case QuickFilterType.NotExpiredOrExpireInXDays:
                    return Between("accountExpires", now, future);
                case QuickFilterType.LastLogonMoreThanNDays:
                    return "(lastLogonTimestamp<=" + pastFileTime + ")";
                case QuickFilterType.LastLogonLessThanNDays:
                    return "(lastLogonTimestamp>=" + pastFileTime + ")";
                // Every remaining quick filter value lands here and matches passwords that expired
                // within the past days: pwdLastSet between days plus maxPwdAge ago and maxPwdAge
                // ago.
                default:
                    maxPasswordAge = GetMaxPasswordAge(queryInfo, connection);
                    return Between("pwdLastSet", past - maxPasswordAge, now - maxPasswordAge);
            }
        }

        private static string Between(string attribute, DateTime from, DateTime to)
        {
            // Both bounds are inclusive and given in FILETIME ticks.
            return string.Format("(&({0}>={1})({0}<={2}))", attribute, from.ToFileTimeUtc(), to.ToFileTimeUtc());
        }

        private static TimeSpan GetMaxPasswordAge(QueryInfo queryInfo, LdapConnection connection)
        {
            // Turns the DNS name into a naming context, e.g. a.b becomes DC=a,DC=b; it uses
            // DomainName even when a DC was named.
            var domainRoot = "DC=" + queryInfo.DomainName.Replace(".", ",DC=");
            var domain = (SearchResponse)connection.SendRequest(new SearchRequest(domainRoot, "(objectClass=*)", SearchScope.Base, "maxPwdAge"));
            // maxPwdAge is stored as a negative count of 100 ns ticks, so negating it gives the
            // age; e.g. -36288000000000 is 42 days.
            return TimeSpan.FromTicks(-long.Parse((string)domain.Entries[0].Attributes["maxPwdAge"][0]));
        }
        #endregion
    }
}
