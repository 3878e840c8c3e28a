/*
 * Reads and writes VIN data on the AutoRepairSMS connection: a stored procedure lists the VINs
 * still to decode, an empty query returns the column layout of ACES_Vin8_FromAPI, and a bulk copy
 * writes rows into that same table. A DataTable cloned from that layout therefore matches the bulk
 * copy destination.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Data;

public class AutoRepairSmsRepository(
    ConnectionStrings connectionStrings,
    ILogger<AutoRepairSmsRepository> logger) : IAutoRepairSmsRepository
{
    private readonly ConnectionStrings connectionStrings = connectionStrings;
    private readonly ILogger logger = logger;

    public DataTable GetVinsToDecode()
    {
        using var adapter = new SqlDataAdapter("ACES_V8_Missing_Vins", connectionStrings.AutoRepairSMSConnectionString);
        adapter.SelectCommand.CommandType = System.Data.CommandType.StoredProcedure;
        // A timeout of 0 lets the stored procedure run with no time limit.
        adapter.SelectCommand.CommandTimeout = 0;
        var dataTable = new DataTable();
        adapter.Fill(dataTable);
        return dataTable;
    }

    public int ExportVins(DataTable table)
    {
        // Returns 0 before any connection is opened when there is nothing to copy.
        if (table.Rows.Count == 0)
        {
            return 0;
        }

        logger.LogDebug("Exporting {Count} vins", table.Rows.Count);
        using var bcp = new SqlBulkCopy(connectionStrings.AutoRepairSMSConnectionString);

        bcp.DestinationTableName = "ACES_Vin8_FromAPI";
        bcp.WriteToServer(table);
        return bcp.RowsCopied;
    }

    public DataTable GetVinTableSchema()
    {
        logger.LogDebug("Fetching vin schema");
        // WHERE 1=0 matches no rows, so Fill builds only the columns of the table.
        using var adapter = new SqlDataAdapter("SELECT * FROM dbo.ACES_Vin8_FromAPI WHERE 1=0", connectionStrings.AutoRepairSMSConnectionString);
        var dataTable = new DataTable();
        adapter.Fill(dataTable);
        return dataTable;
    }
}
