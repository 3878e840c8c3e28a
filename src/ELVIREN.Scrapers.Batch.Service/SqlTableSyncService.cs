/*
 * Copies rows from a source table into a destination table in SQL Server, adding only rows whose
 * compare-key columns are not already in the destination. It reads the full source table into
 * memory and, from the destination, only the key columns, which it loads into a HashSet keyed by
 * those columns. Missing rows are imported into an empty table shaped like the destination and
 * bulk-copied across, mapping by column name only the columns both tables share. When
 * TruncateBeforeLoad is set, the destination is emptied first, so every source row is copied.
 */
using Microsoft.Data.SqlClient;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Domain;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Service
{
    public class SqlTableSyncService
    {
        private readonly string _sourceConnection;
        private readonly string _destinationConnection;

        public SqlTableSyncService(string sourceConnection, string destinationConnection)
        {
            _sourceConnection = sourceConnection;
            _destinationConnection = destinationConnection;
        }

        public async Task<int> TransferDataAsync(TableSyncDetails details)
        {
            // The source is read before any truncation, so its rows are loaded even when the
            // destination is emptied.
            var liveData = GetData(_sourceConnection, details.SourceTable);

            // truncate first if defined
            if (details.TruncateBeforeLoad)
            {
                TruncateTable(_destinationConnection, details.DestinationTable);
            }

            // Selects only the CompareKeys columns, so the comma-separated list must be valid SQL
            // column names for the destination.
            var existingData = GetData(_destinationConnection, details.DestinationTable, details.CompareKeys);

            // construct row comparer
            var comparer = new ColumnDataRowComparer(details.CompareKeys.Split(','));
            // existingData holds only key columns while source rows hold all columns, so a match
            // depends on the comparer comparing just the key columns by name.
            var match = new HashSet<DataRow>(existingData.AsEnumerable(), comparer);

            var destSchema = GetSchema(_destinationConnection, details.DestinationTable);

            foreach (DataRow row in liveData.Rows)
            {
                // check if already exists
                bool hasMatch = match.Contains(row);

                // add if not
                if (!hasMatch)
                {
                    // ImportRow copies the source row into the destination-shaped table; this
                    // table starts empty, so it ends up holding only new rows.
                    destSchema.ImportRow(row);
                }
            }

            // no rows found
            if (destSchema.Rows.Count == 0)
            {
                // Returns before any bulk-copy connection is opened when every source row already
                // exists.
                return 0;
            }

            // record the count
            using var bulkCopy = new SqlBulkCopy(_destinationConnection)
            {
                DestinationTableName = details.DestinationTable
            };

            // Maps only columns present in both tables; destination columns missing from the
            // source are not sent.
            foreach (DataColumn col in destSchema.Columns)
            {
                if (liveData.Columns.Contains(col.ColumnName))
                {
                    bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                }
            }

            await bulkCopy.WriteToServerAsync(destSchema);
            // Returns the count the bulk copy reports, which on success equals the number of new
            // rows.
            return bulkCopy.RowsCopied;
        }

        private static void TruncateTable(string connectionString, string tableName)
        {
            string sqlQuery = "TRUNCATE TABLE " + tableName;

            using SqlConnection connection = new(connectionString);
            using SqlCommand command = new(sqlQuery, connection);

            connection.Open();
            command.ExecuteNonQuery();
        }

        private static DataTable GetData(string connectionString, string tableName)
        {
            using SqlDataAdapter dataAdapter = new SqlDataAdapter(
                "SELECT * FROM " + tableName, connectionString);

            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);

            return dataTable;
        }

        private static DataTable GetData(string connectionString, string tableName, string columnNames)
        {
            using SqlDataAdapter dataAdapter = new SqlDataAdapter(
                "SELECT " + columnNames + " FROM " + tableName, connectionString);

            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);

            return dataTable;
        }

        /// <summary>
        /// "WHERE 1=0" returns no rows, but Fill still creates the destination's columns, giving an
        /// empty table with its schema.
        /// </summary>
        private static DataTable GetSchema(string connectionString, string tableName)
        {
            using SqlDataAdapter dataAdapter = new SqlDataAdapter(
                "SELECT * FROM " + tableName + " WHERE 1=0", connectionString);

            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);

            return dataTable;
        }
    }
}
