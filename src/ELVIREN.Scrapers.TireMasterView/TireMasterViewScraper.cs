using System.Data;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.TireMasterView.Constants;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ELVIREN.Scrapers.TireMasterView;

/// <summary>
/// Reads the account's TireMasterView database (URL host:port, Username, Password; LocationId in Other) chunk by chunk,
/// and fills each of its tables that the params ask for with the source columns of the same name.
/// </summary>
public class TireMasterViewScraper : IOnlineSMSScraper
{
    /// <summary>
    /// Only these tables are filled. Any other schema table goes out empty in each chunk's DataSet.
    /// </summary>
    private static readonly string[] Tables = [TableConstants.TABLE_RO, TableConstants.TABLE_ITEMS, TableConstants.TABLE_VEHICLE, TableConstants.TABLE_CUSTOMER];
    private readonly ILogger<TireMasterViewScraper> logger;

    public TireMasterViewScraper(ILogger<TireMasterViewScraper> logger)
    {
        this.logger = logger;
    }

    public async IAsyncEnumerable<DataSet> GetData(OnlineScraperParams param)
    {
        var client = new TireMasterViewClient(logger, GetConnectionString(param.Account));
        var locationId = param.Account["Other"].ToString()!;
        var customerId = param.Account["CustomerID"].ToString()!;
        // Shared across chunks, so a parent row repeated in a later chunk is still given once.
        var given = new HashSet<string>();

        foreach (var chunk in client.GetSourceData(locationId))
        {
            var output = param.Schema.Clone();
            foreach (DataTable table in output.Tables)
            {
                if (Tables.Contains(table.TableName))
                {
                    Fill(table, chunk, param.Validators[table.TableName], table.TableName == param.ParentTableName, customerId, given);
                }
            }
            logger.LogDebug("{Count} source rows read", chunk.Rows.Count);
            yield return output;
        }
        // Keeps the iterator async although the client is read synchronously.
        await Task.CompletedTask;
    }

    // the parent's rows are checked at export, so here they are only compared, and given once (an order has a row per item); the children's are added
    private static void Fill(DataTable table, DataTable source, IExistingDataValidator validator, bool isParent, string customerId, HashSet<string> given)
    {
        // Columns are matched by name. Schema columns the source lacks stay empty, apart from
        // BigId.
        var columns = table.Columns.Cast<DataColumn>().Where(c => source.Columns.Contains(c.ColumnName)).ToList();
        foreach (DataRow sourceRow in source.Rows)
        {
            var row = table.NewRow();
            foreach (var column in columns)
            {
                row[column] = sourceRow[column.ColumnName];
            }
            if (table.Columns.Contains("BigId"))
            {
                row["BigId"] = customerId;
            }
            // The key joins every value with a unit separator, so two parent rows equal in all
            // columns count as one.
            if (isParent ? !validator.Contains(row) && given.Add(string.Join("\u001f", row.ItemArray)) : validator.Add(row))
            {
                table.Rows.Add(row);
            }
        }
    }

    private static string GetConnectionString(DataRow account)
    {
        // "host:port" becomes "host,port", the form SQL Server expects. Anything after a second
        // colon is dropped.
        var parts = account["URL"].ToString()!.Split(':');
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = parts.Length > 1 ? $"{parts[0]},{parts[1]}" : parts[0],
            UserID = account["Username"].ToString(),
            Password = account["Password"].ToString(),
            InitialCatalog = "TireMasterView",
            Encrypt = false,
        };
        return builder.ToString();
    }
}
