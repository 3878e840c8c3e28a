/*
 * Reads one login row from MD.dbo.RSPMLogin over the V2Reports connection; because TOP 1 has no
 * ORDER BY, the server chooses which row comes back.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Data;

public class RspUserRepository(
    ConnectionStrings connectionStrings,
    ILogger<RspUserRepository> logger) : IRspUserRepository
{
    private readonly ConnectionStrings connectionStrings = connectionStrings;
    private readonly ILogger logger = logger;

    public DataTable GetUsers()
    {
        logger.LogDebug("Fetching rsp users");
        using var adapter = new SqlDataAdapter("SELECT TOP 1 x.* FROM MD.dbo.RSPMLogin x", connectionStrings.V2ReportsConnectionString);
        var dataTable = new DataTable();
        adapter.Fill(dataTable);
        return dataTable;
    }
}
