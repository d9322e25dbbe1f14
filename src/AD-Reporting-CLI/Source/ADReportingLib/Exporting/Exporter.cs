/*
 * Runs a query and writes its result to a database table or a file. The LDAP connection stays open
 * only while GetData reads; the visible columns of the filtered, sorted view are then turned into
 * string rows. A database target gets column IDs and the rows. A file target first gets a header
 * row of captions, then is written as CSV, PDF or, for any other type, a workbook.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ADReportingLib.ActiveDirectory;
using ADReportingLib.Configuration;
using ADReportingLib.Exporting.Database;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ADReportingLib.Exporting
{
    public static class Exporter
    {
        #region Methods
        /// <summary>
        /// Writes the report of a query: a header of the columns' captions, then a line per object
        /// </summary>
        public static void Export(QueryInfo queryInfo, ExportInfo exportInfo, ColumnsSettings columnsSettings)
        {
            DataView data;
            using (var connection = ADQuery.Connect(queryInfo))
            {
                data = ADQuery.GetData(queryInfo, columnsSettings, connection);
            }
            // This drops the hidden DN column from every output.
            var columns = data.Table.Columns.Cast<DataColumn>().Where(c => c.ColumnMapping != MappingType.Hidden).ToArray();
            // Enumerating the view follows its filter and sort. DBNull cells become empty strings
            // and dates take the current culture's format. The list is materialized so a header
            // row can be inserted.
            var rows = data.Cast<DataRowView>().Select(r => columns.Select(c => r[c.ColumnName].ToString()).ToArray()).ToList();

            if (exportInfo is DatabaseExportInfo databaseExportInfo)
            {
                DatabaseExporter.Export(databaseExportInfo, columns.Select(c => c.ColumnName).ToArray(), rows);
                return;
            }

            rows.Insert(0, columns.Select(c => c.Caption).ToArray());
            // Every ExportInfo that is not a database target must be a FileExportInfo, or this
            // cast throws.
            var filePath = ((FileExportInfo)exportInfo).FilePath;
            if (exportInfo is CSVExportInfo csvExportInfo)
            {
                ExportCSV(filePath, csvExportInfo.Encoding, rows);
            }
            else if (exportInfo is PDFExportInfo)
            {
                ExportPDF(filePath, columns.Length, rows);
            }
            else
            {
                // XLS writes the older binary format; every other file type falls through to XLSX.
                ExportWorkbook(filePath, exportInfo is XLSExportInfo ? new HSSFWorkbook() : new XSSFWorkbook(), rows);
            }
        }
        #endregion

        #region Private Methods
        private static void ExportCSV(string filePath, FileEncoding fileEncoding, List<string[]> rows)
        {
            // Unicode here is UTF-16 little-endian, and any other value means UTF-8; under ASCII,
            // characters outside it are written as question marks.
            var encoding = fileEncoding == FileEncoding.ASCII ? Encoding.ASCII
                : fileEncoding == FileEncoding.Unicode ? Encoding.Unicode : Encoding.UTF8;
            var text = new StringBuilder();
            foreach (var row in rows)
            {
                text.Append(string.Join(",", row.Select(QuoteCSV))).Append("\r\n");
            }
            // The whole file is built in memory and replaces any existing file; the encoding's
            // preamble, such as the UTF-8 BOM, is written first.
            File.WriteAllText(filePath, text.ToString(), encoding);
        }

        /// <summary>
        /// Quotes a field that holds a comma, a quote or a line break (RFC 4180)
        /// </summary>
        private static string QuoteCSV(string value)
        {
            // Example: a"b,c becomes "a""b,c", while plain values pass unchanged.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static void ExportWorkbook(string filePath, IWorkbook workbook, List<string[]> rows)
        {
            // One sheet holds the header and all rows as text cells, dates included.
            var sheet = workbook.CreateSheet("Report");
            for (var i = 0; i < rows.Count; i++)
            {
                var row = sheet.CreateRow(i);
                for (var j = 0; j < rows[i].Length; j++)
                {
                    row.CreateCell(j).SetCellValue(rows[i][j]);
                }
            }
            using (var stream = File.Create(filePath))
            {
                workbook.Write(stream);
            }
        }

        private static void ExportPDF(string filePath, int columnsCount, List<string[]> rows)
        {
            // A4 landscape with 20-point margins.
            var document = new Document(PageSize.A4.Rotate(), 20, 20, 20, 20);
            using (var stream = File.Create(filePath))
            {
                // The writer must be attached before Open, and Close must run before the stream is
                // disposed so that the whole PDF is flushed.
                PdfWriter.GetInstance(document, stream);
                document.Open();
                var table = new PdfPTable(columnsCount) { WidthPercentage = 100, HeaderRows = 1 };
                var font = FontFactory.GetFont(FontFactory.HELVETICA, 8);
                // Cells are added row after row, and the table wraps every columnsCount cells;
                // HeaderRows = 1 repeats the captions on each page.
                foreach (var value in rows.SelectMany(r => r))
                {
                    table.AddCell(new Phrase(value, font));
                }
                document.Add(table);
                document.Close();
            }
        }
        #endregion
    }
}
