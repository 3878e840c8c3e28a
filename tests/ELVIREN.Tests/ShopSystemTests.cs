using ELVIREN.Scrapers.AllDataOnline.Utils;
using ELVIREN.Scrapers.AutoFluent;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Tekion.Models;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;

namespace ELVIREN.Tests;

public class ShopSystemTests
{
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
            new MySqlCommand("DROP DATABASE IF EXISTS data; CREATE DATABASE data; USE data;" +
                "CREATE TABLE invoice (TabsID varchar(10), InvoiceNo int, WoDate datetime, Extra varchar(10));" +
                "INSERT INTO invoice VALUES ('T1', 1, '2024-01-01', 'x'), ('T1', 2, '2024-02-01', 'y'), ('T2', 3, '2024-03-01', 'z');", conn).ExecuteNonQuery();
        }
        var schema = new DataSet();
        var invoice = schema.Tables.Add("AutoFluent_Invoice");
        invoice.Columns.Add("InvoiceNo", typeof(int));
        invoice.Columns.Add("WoDate", typeof(DateTime));
        invoice.Columns.Add("BigId");
        var stored = invoice.Clone();
        stored.Rows.Add(1, new DateTime(2024, 1, 1), "C1");

        var param = new OnlineScraperParams
        {
            Account = Account(server, "elviren", "elviren", "T1"),
            ParentTableName = "AutoFluent_Invoice",
            Schema = schema,
            Validators = new Dictionary<string, IExistingDataValidator> { ["AutoFluent_Invoice"] = Validator(stored, "InvoiceNo") },
        };
        var sets = await new AutoFluentScraper(NullLogger<AutoFluentScraper>.Instance).GetData(param).ToListAsync();

        var rows = Assert.Single(sets).Tables["AutoFluent_Invoice"]!.Rows;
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
        File.WriteAllText(file, """{"status":"failed"}""");
        Assert.False(TekionFileParser.Parse(file).IsSuccessful());
        Assert.Empty(TekionFileParser.Parse(file).GetHits(schema));
    }

    [Fact]
    public void DateTimeUtils_ranges_cut_the_last_range_at_the_end_date()
    {
        Assert.Equal(
            [new(new(2024, 1, 1), new(2024, 2, 1)), new(new(2024, 2, 1), new(2024, 3, 1)), new DateTimeRange(new(2024, 3, 1), new(2024, 3, 15))],
            DateTimeUtils.GetRangeByMonth(new DateTime(2024, 1, 1), new DateTime(2024, 3, 15), 1));
        Assert.Equal(
            [new(new(2024, 1, 1), new(2024, 1, 3)), new DateOnlyRange(new(2024, 1, 3), new(2024, 1, 4))],
            DateTimeUtils.GetRangeByDay(new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 4), 2));
        Assert.Empty(DateTimeUtils.GetRangeByDay(new DateTime(2024, 1, 1), new DateTime(2024, 1, 1)));
    }
}
