/*
 * Calls the shop-system code directly, without a batch job. The AutoFluent and TireMasterView
 * scrapers run through OnlineScraperParams and GetData, and TekionFileParser and DateTimeUtils are
 * tested on their own. Account builds the one-row login table a scraper reads. Validator treats a
 * given table as the rows already stored, compared on the key columns, so each test can check
 * which source rows come back as new.
 */
using ELVIREN.Scrapers.AllDataOnline.Utils;
using ELVIREN.Scrapers.AutoFluent;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Tekion.Models;
using ELVIREN.Scrapers.TireMasterView;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;

namespace ELVIREN.Tests;

[Collection("MariaDB")]
public class ShopSystemTests
{
    /// <summary>
    /// All five columns are untyped strings. Rows.Add returns the new DataRow, which stays attached
    /// to its table.
    /// </summary>
    internal static DataRow Account(string url, string user, string password, string other)
    {
        var table = new DataTable();
        foreach (var c in new[] { "CustomerID", "URL", "Username", "Password", "Other" }) table.Columns.Add(c);
        return table.Rows.Add("C1", url, user, password, other);
    }

    internal static ExistingDataValidator Validator(DataTable stored, params string[] keys) =>
        new(true, new ColumnDataRowComparer(keys), new Lazy<DataTable>(stored), null);

    [Fact]
    public async Task AutoFluent_reads_only_new_rows_and_only_the_columns_the_schema_has()
    {
        var server = Environment.GetEnvironmentVariable("MYSQL_SERVER") ?? "127.0.0.1:3306";
        using (var conn = new MySqlConnection($"Server={server.Split(':')[0]};Port={server.Split(':')[1]};User ID=elviren;Password=elviren"))
        {
            conn.Open();
            // Invoices 1 and 2 belong to T1 and invoice 3 to T2. Extra is a column the schema does
            // not have.
            new MySqlCommand("DROP DATABASE IF EXISTS data; CREATE DATABASE data; USE data;" +
                "CREATE TABLE invoice (TabsID varchar(10), InvoiceNo int, WoDate datetime, Extra varchar(10));" +
                "INSERT INTO invoice VALUES ('T1', 1, '2024-01-01', 'x'), ('T1', 2, '2024-02-01', 'y'), ('T2', 3, '2024-03-01', 'z');", conn).ExecuteNonQuery();
        }
        var schema = new DataSet();
        var invoice = schema.Tables.Add("AutoFluent_Invoice");
        invoice.Columns.Add("InvoiceNo", typeof(int));
        invoice.Columns.Add("WoDate", typeof(DateTime));
        invoice.Columns.Add("BigId");
        // Clone copies only the columns. The one stored row marks invoice 1 as already saved for
        // C1.
        var stored = invoice.Clone();
        stored.Rows.Add(1, new DateTime(2024, 1, 1), "C1");

        var param = new OnlineScraperParams
        {
            Account = Account(server, "elviren", "elviren", "T1"),
            ParentTableName = "AutoFluent_Invoice",
            Schema = schema,
            Validators = new Dictionary<string, IExistingDataValidator> { ["AutoFluent_Invoice"] = Validator(stored, "InvoiceNo") },
        };
        // GetData yields data sets asynchronously, and ToListAsync collects them all; this input
        // gives one set.
        var sets = await new AutoFluentScraper(NullLogger<AutoFluentScraper>.Instance).GetData(param).ToListAsync();

        var rows = Assert.Single(sets).Tables["AutoFluent_Invoice"]!.Rows;
        // Invoice 3 is left out by Other 'T1' and invoice 1 by the validator, so only invoice 2
        // comes back, without the Extra column.
        Assert.Equal(2, Assert.Single(rows.Cast<DataRow>())["InvoiceNo"]);
        Assert.False(rows[0].Table.Columns.Contains("Extra"));
    }

    [Fact]
    public void TekionFileParser_maps_saved_hits_as_repair_orders()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """
            {"status":"success","data":{"tableRequest":{"hits":[{"id":"ro1","roNo":"100",
             "additionalDetail":{"vehicleInfo":{"id":"v9","mileageOut":"12000"}},
             "invoice":{"customerPay":{"totalDiscount":{"amount":5.5}}}}]}}}
            """);
        // RoNo is typed int, so the quoted "100" in the file must be converted. VehicleId and
        // Mileage come from additionalDetail.vehicleInfo.
        var schema = new DataTable("Tekion_RO");
        schema.Columns.Add("Id");
        schema.Columns.Add("RoNo", typeof(int));
        schema.Columns.Add("VehicleId");
        schema.Columns.Add("TotalDiscount", typeof(decimal));
        schema.Columns.Add("Mileage");

        var parser = TekionFileParser.Parse(file);
        var row = Assert.Single(parser.GetHits(schema));

        Assert.True(parser.IsSuccessful());
        Assert.Equal(["ro1", 100, "v9", 5.5m, "12000"], row.ItemArray);
        // A status other than success makes IsSuccessful false, and with no data GetHits gives no
        // rows.
        File.WriteAllText(file, """{"status":"failed"}""");
        Assert.False(TekionFileParser.Parse(file).IsSuccessful());
        Assert.Empty(TekionFileParser.Parse(file).GetHits(schema));
    }

    [Fact]
    public void DateTimeUtils_ranges_cut_the_last_range_at_the_end_date()
    {
        // One-month steps from the first of a month to the 15th two months later give two whole
        // months and a last range cut at the end date. Each range starts where the one before it
        // ended.
        Assert.Equal(
            [new(new(2024, 1, 1), new(2024, 2, 1)), new(new(2024, 2, 1), new(2024, 3, 1)), new DateTimeRange(new(2024, 3, 1), new(2024, 3, 15))],
            DateTimeUtils.GetRangeByMonth(new DateTime(2024, 1, 1), new DateTime(2024, 3, 15), 1));
        // Two-day steps over three days give a two-day range and a one-day remainder.
        Assert.Equal(
            [new(new(2024, 1, 1), new(2024, 1, 3)), new DateOnlyRange(new(2024, 1, 3), new(2024, 1, 4))],
            DateTimeUtils.GetRangeByDay(new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 4), 2));
        // Equal start and end give no range.
        Assert.Empty(DateTimeUtils.GetRangeByDay(new DateTime(2024, 1, 1), new DateTime(2024, 1, 1)));
    }

    [Fact]
    public async Task TireMasterView_reads_its_database_chunk_by_chunk_leaving_out_rows_the_validators_hold()
    {
        using var sql = new SqlStandIn();
        // Creates 150 L1 orders one day apart, plus an L2 row that reuses order id 1.
        sql.Execute("TireMasterView", "CREATE TABLE dbo.AAAIntegration (OrderId INT, LocationId NVARCHAR(10), DateOfService DATETIME, ItemDescription NVARCHAR(50));" +
            "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 150) " +
            "INSERT INTO AAAIntegration SELECT i, 'L1', date('2024-01-01', '+' || i || ' days'), 'Tire' FROM n;" +
            "INSERT INTO AAAIntegration VALUES (1, 'L2', '2024-01-01', 'Tire')");
        var schema = new DataSet();
        var ro = schema.Tables.Add("TireMasterView_RepairOrder");
        ro.Columns.Add("BigId");
        ro.Columns.Add("OrderId", typeof(int));
        ro.Columns.Add("DateOfService", typeof(DateTime));
        var items = schema.Tables.Add("TireMasterView_Items");
        items.Columns.Add("BigId");
        items.Columns.Add("ItemDescription");
        var storedRo = ro.Clone();
        // Order 150 is stored for C1, so 149 L1 orders are new. This row's DateOfService stays
        // null.
        storedRo.Rows.Add("C1", 150);

        var param = new OnlineScraperParams
        {
            Account = Account($"127.0.0.1:{sql.Port}", "sa", "sa", "L1"),
            ParentTableName = "TireMasterView_RepairOrder",
            Schema = schema,
            Validators = new Dictionary<string, IExistingDataValidator>
            {
                ["TireMasterView_RepairOrder"] = Validator(storedRo, "OrderId"),
                ["TireMasterView_Items"] = Validator(items.Clone(), "ItemDescription"),
            },
        };
        var chunks = await new TireMasterViewScraper(NullLogger<TireMasterViewScraper>.Instance).GetData(param).ToListAsync();

        // The 149 new orders are expected as chunks of 99 and 50, newest first, so the first chunk
        // starts at order 149. BigId is filled with the account's 'C1'.
        Assert.Equal([99, 50], chunks.Select(c => c.Tables["TireMasterView_RepairOrder"]!.Rows.Count));
        Assert.Equal(149, (int)chunks[0].Tables["TireMasterView_RepairOrder"]!.Rows[0]["OrderId"]);
        Assert.Equal("C1", chunks[1].Tables["TireMasterView_RepairOrder"]!.Rows[0]["BigId"]);
        // Every item is 'Tire' and the items validator compares only ItemDescription, so just one
        // item row is kept across both chunks.
        Assert.Equal([1, 0], chunks.Select(c => c.Tables["TireMasterView_Items"]!.Rows.Count));
    }
}
