/*
 * Lists the export targets, the text encodings for CSV files and the file export options.
 */
namespace ADReportingLib.Exporting
{
    public enum ExportFormat
    {
        CSV,
        Excel93,
        Excel2007,
        PDF,
        Database
    }

    public enum FileEncoding
    {
        ASCII,
        Unicode,
        UTF8
    }

    public enum FileExportOption
    {
        Override
    }
}
