namespace ADReportingLib.Exporting.Database
{
    public enum DBTableAction
    {
        /// <summary>Insert into the existing table</summary>
        None,
        /// <summary>Create if missing</summary>
        Create,
        /// <summary>Empty it first</summary>
        Truncate,
        /// <summary>Drop if present, create</summary>
        Drop,
        /// <summary>Create; fails when it exists</summary>
        Fail
    }

    public class DatabaseExportInfo : ExportInfo
    {
        public string ConnectionString { get; set; }

        public string TableName { get; set; }

        public DBTableAction TableAction { get; set; }
    }
}
