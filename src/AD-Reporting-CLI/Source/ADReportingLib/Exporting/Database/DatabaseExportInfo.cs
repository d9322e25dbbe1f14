namespace ADReportingLib.Exporting.Database
{
    public enum DBTableAction
    {
        /// <summary>Insert into the existing table</summary>
        None,
        /// <summary>Create the table if it is missing</summary>
        Create,
        /// <summary>Empty the existing table first</summary>
        Truncate,
        /// <summary>Drop the table if present, then create it</summary>
        Drop,
        /// <summary>Create the table; fails when it exists</summary>
        Fail
    }

    public class DatabaseExportInfo : ExportInfo
    {
        public string ConnectionString { get; set; }

        public string TableName { get; set; }

        public DBTableAction TableAction { get; set; }
    }
}
