/*
 * Describes where a report export goes, as a class hierarchy. File exports share a path and an
 * option, CSV exports add an encoding, and database exports add connection details. The XmlInclude
 * list lets the serializer read each subtype from scheduler XML.
 */
using System.Xml.Serialization;
using ADReportingLib.Exporting.Database;

namespace ADReportingLib.Exporting
{
    [XmlInclude(typeof(CSVExportInfo)), XmlInclude(typeof(XLSExportInfo)), XmlInclude(typeof(XLSXExportInfo)),
     XmlInclude(typeof(PDFExportInfo)), XmlInclude(typeof(DatabaseExportInfo))]
    public abstract class ExportInfo
    {
    }

    public abstract class FileExportInfo : ExportInfo
    {
        public string FilePath { get; set; }

        public FileExportOption ExportOptions { get; set; }
    }

    public class CSVExportInfo : FileExportInfo
    {
        public FileEncoding Encoding { get; set; }
    }

    public class XLSExportInfo : FileExportInfo
    {
    }

    public class XLSXExportInfo : FileExportInfo
    {
    }

    public class PDFExportInfo : FileExportInfo
    {
    }
}
