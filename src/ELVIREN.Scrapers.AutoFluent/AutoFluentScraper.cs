/*
 * Pulls rows for one table from a MySQL database and returns only the rows that are not already
 * known. GetData picks the SELECT for param.ParentTableName, builds a connection from the account
 * row and fills a DataTable. It then copies those rows into a clone of param.Schema, skipping any
 * row that the table's validator already contains. Each call yields one DataSet.
 */
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using Microsoft.Extensions.Logging;

namespace ELVIREN.Scrapers.AutoFluent;

public class AutoFluentScraper : IOnlineSMSScraper
{
    /// <summary>
    /// Keys are the parent table names that GetData accepts; an unknown name throws
    /// KeyNotFoundException at lookup.
    /// </summary>
    private readonly Dictionary<string, string> selectQueryMap;
    private ILogger<AutoFluentScraper> logger;

    public AutoFluentScraper(ILogger<AutoFluentScraper> logger)
    {
        this.logger = logger;
        selectQueryMap = new Dictionary<string, string>
        {
            { "AutoFluent_Invoice", @"SELECT * FROM invoice WHERE TabsID=@TabsID ORDER BY WoDate DESC" },
            { "AutoFluent_Customer", @"SELECT * FROM cust WHERE TabsID=@TabsID ORDER BY Modified DESC" },
            { "AutoFluent_Vehicle", @"SELECT * FROM vehicle ORDER BY LastDate DESC" },
        };
    }

    public async IAsyncEnumerable<DataSet> GetData(OnlineScraperParams param)
    {
        await Task.Delay(200);

        var validator = param.Validators[param.ParentTableName];
        // The account's "Other" value is bound to @TabsID for whichever query is chosen.
        var apiKey = param.Account["Other"].ToString()!;

        // Cloning the schema gives an empty output that has the expected table and column names.
        var output = param.Schema.Clone();

        var dataTable = GetData(GetConnectionString(param.Account), selectQueryMap[param.ParentTableName], apiKey);
        logger.LogDebug("Got {Count} rows", dataTable.Rows.Count);

        FilterNewData(param, validator, output, dataTable);

        yield return output;
    }

    private static void FilterNewData(OnlineScraperParams param, IExistingDataValidator validator, DataSet output,
        DataTable data)
    {
        // TryGetValue returns the schema's own spelling of a column, so a source column "tabsid"
        // still fills schema column "TabsID". Source columns missing from the schema are dropped.
        var outputTable = output.Tables[param.ParentTableName]!;
        var existingColumns = outputTable.Columns.Cast<DataColumn>()
            .Select(x => x.ColumnName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (DataRow row in data.Rows)
        {
            var rowToAdd = outputTable.NewRow();
            foreach (DataColumn column in data.Columns)
            {
                if (existingColumns.TryGetValue(column.ColumnName, out var existingColumn))
                {
                    rowToAdd[existingColumn] = row[column.ColumnName];
                }
            }

            // The check runs on the filled row, so the validator sees only the mapped columns.
            if (!validator.Contains(rowToAdd))
            {
                outputTable.Rows.Add(rowToAdd);
            }
        }
    }


    private static DataTable GetData(string connectionString, string sql, string tabsId)
    {
        using var adapter = new MySqlDataAdapter(sql, connectionString);
        adapter.SelectCommand!.Parameters.AddWithValue("@TabsID", tabsId);
        var dataTable = new DataTable();
        adapter.Fill(dataTable);
        return dataTable;
    }

    private static string GetConnectionString(DataRow account)
    {
        var path = account["URL"].ToString()!;
        var username = account["Username"].ToString()!;
        var password = account["Password"].ToString()!;

        // "host:3307" gives server "host" and port 3307, while "host" alone falls back to port
        // 3306. A non-numeric port makes uint.Parse throw.
        var parts = path.Split(":");
        var server = parts.ElementAt(0);
        var port = uint.Parse(parts.ElementAtOrDefault(1) ?? "3306");

        var builder = new MySqlConnectionStringBuilder()
        {
            Server = server,
            UserID = username,
            Password = password,
            Database = "data",
            Port = port,
        };

        return builder.ToString();
    }
}
