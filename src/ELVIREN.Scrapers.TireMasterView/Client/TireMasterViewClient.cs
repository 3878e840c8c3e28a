/*
 * Reads one location's AAAIntegration rows in fixed-size pages and yields each page as a
 * DataTable. A count query fixes the number of pages first, then one adapter, whose location
 * parameter is set once, fetches each page by offset in newest-service-date order.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Data;

namespace ELVIREN.Scrapers.TireMasterView
{
    internal class TireMasterViewClient
    {

        private readonly ILogger _logger;
        private readonly string _connectionString;

        public TireMasterViewClient(ILogger logger, string connectionString)
        {
            _logger = logger;
            _connectionString = connectionString;
        }

        /// <summary>
        /// As an iterator, it opens the connection on first enumeration and keeps it open until
        /// enumeration ends or is disposed. With 250 rows and chunkSize 100, pages start at 0, 100
        /// and 200 and hold 100, 100 and 50 rows.
        /// </summary>
        public IEnumerable<DataTable> GetSourceData(string locationId, int chunkSize = 100)
        {
            _logger.LogDebug("Getting data for tiremasterview location: {Location}, chunk: {Chunk}", locationId, chunkSize);
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var countCmd = connection.CreateCommand();
            countCmd.CommandText = @"SELECT COUNT(*) FROM dbo.AAAIntegration WHERE LocationId=@LocationId";
            countCmd.Parameters.AddWithValue("@LocationId", locationId);
            int total = (int)countCmd.ExecuteScalar();
            using SqlDataAdapter da = new SqlDataAdapter("", connection);
            da.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
            for (int offset = 0; offset < total; offset += chunkSize)
            {
                _logger.LogDebug("Getting source data {Offset}/{Total}", offset, total);
                // OrderId breaks ties between equal dates, so pages don't overlap.
                da.SelectCommand.CommandText = $"SELECT * FROM [dbo].[AAAIntegration] WHERE LocationId=@LocationId "+
                                                $"ORDER BY DateOfService DESC, OrderId DESC "+
                                                $"OFFSET {offset} ROWS FETCH NEXT {chunkSize} ROWS ONLY";
                DataTable dt = new DataTable();
                da.Fill(dt);
                yield return dt;
            }
        }
    }
}
