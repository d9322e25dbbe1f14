/*
 * Carries what one directory query needs: the OUs to search, the object kinds and columns, the
 * domain, its controllers and credentials, and how to sort and filter the result. The constructor
 * sets ClientTimeout to -1, the marker for the default timeout.
 */
using ADReportingLib.Data.Filtering;

namespace ADReportingLib.ActiveDirectory
{
    public class QueryInfo
    {
        public QueryInfo()
        {
            ClientTimeout = -1;
        }

        public string[] OUs { get; set; }

        public string ColumnsIDs { get; set; }

        public ObjectClass ObjectClasses { get; set; }

        public string DomainName { get; set; }

        public string[] DCs { get; set; }

        /// <summary>Seconds; -1 for the default</summary>
        public int ClientTimeout { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string DataSort { get; set; }

        public string DataFilter { get; set; }

        public QuickFilterType? QuickFilter { get; set; }

        public object[] QuickFilterParameters { get; set; }
    }
}
