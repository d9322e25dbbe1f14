/*
 * Writes report rows into a PostgreSQL table. It opens one connection, prepares the table as
 * TableAction says, then inserts each row with its own parameterized INSERT. Column names are
 * double-quoted so their case survives, and every column it creates is text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace ADReportingLib.Exporting.Database
{
    /// <summary>
    /// Writes a report into a PostgreSQL table, one text column per report column
    /// </summary>
    public static class DatabaseExporter
    {
        public static void Export(DatabaseExportInfo exportInfo, string[] columnNames, IEnumerable<string[]> rows)
        {
            var columns = string.Join(", ", columnNames.Select(c => "\"" + c + "\""));
            // The table name goes in unquoted, so PostgreSQL folds it to lower case.
            var createTable = string.Format("CREATE TABLE {0} ({1})", exportInfo.TableName, string.Join(", ", columnNames.Select(c => "\"" + c + "\" text")));

            using (var connection = new NpgsqlConnection(exportInfo.ConnectionString))
            {
                connection.Open();
                // None has no case here: no DDL runs, and the inserts need a table that already
                // exists.
                switch (exportInfo.TableAction)
                {
                    case DBTableAction.Create:
                        // IF NOT EXISTS keeps an existing table as it is, with whatever columns it
                        // has.
                        Execute(connection, createTable.Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS"));
                        break;
                    case DBTableAction.Truncate:
                        Execute(connection, "TRUNCATE TABLE " + exportInfo.TableName);
                        break;
                    case DBTableAction.Drop:
                        Execute(connection, "DROP TABLE IF EXISTS " + exportInfo.TableName);
                        Execute(connection, createTable);
                        break;
                    case DBTableAction.Fail:
                        // A plain CREATE TABLE, which PostgreSQL refuses when the table already
                        // exists.
                        Execute(connection, createTable);
                        break;
                }

                // One placeholder per column; e.g. two columns give VALUES (@p0, @p1).
                var insert = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", exportInfo.TableName, columns, string.Join(", ", columnNames.Select((c, i) => "@p" + i)));
                foreach (var row in rows)
                {
                    using (var command = new NpgsqlCommand(insert, connection))
                    {
                        for (var i = 0; i < row.Length; i++)
                        {
                            // Empty strings, which include missing attributes, are stored as NULL.
                            command.Parameters.AddWithValue("p" + i, row[i].Length == 0 ? DBNull.Value : row[i]);
                        }
                        // There is no transaction, so each INSERT commits alone and an error
                        // part-way leaves the earlier rows in the table.
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        private static void Execute(NpgsqlConnection connection, string sql)
        {
            using (var command = new NpgsqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
