/*
 * Integration tests of the batch repositories and the table sync against the SqlStandIn databases.
 * The Server fixture shares those databases across every test in the class. SocialConfig and
 * OnlineConfig are plain settings objects passed through the options classes' Configure. Each test
 * inserts its own rows with raw SQL, calls repository methods, and checks the results either
 * through the repository or by querying the tables directly.
 */
using ELVIREN.Scrapers.Batch.Core.Contracts;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Data;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Batch.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELVIREN.Tests;

public class RepositoryTests : IClassFixture<RepositoryTests.Server>
{
    /// <summary>
    /// xUnit creates one Server per test class and disposes it after the last test, so rows
    /// inserted by one test are still there for the next.
    /// </summary>
    public class Server : IDisposable
    {
        public SqlStandIn Sql { get; } = new();
        public void Dispose() => Sql.Dispose();
    }

    private class SocialConfig : ISocialMediaJobConfig
    {
        public bool Shuffle { get; set; }
        public int BatchSize { get; set; }
        public string CustomerList { get; set; }
        public int LookbackDays { get; set; }
        public string ScraperKey { get; set; }
        /// <summary>
        /// These defaults apply to every Social(...) call unless a test overrides them.
        /// </summary>
        public string ScraperName { get; set; } = "Google";
        public string TableName { get; set; } = "SMReviews";
        public string CompareKeys { get; set; } = "Name,Date";
    }

    private class OnlineConfig : IOnlineSMSJobConfig
    {
        public bool Shuffle { get; set; }
        public int BatchSize { get; set; }
        public string I_CST { get; set; }
        public string E_CST { get; set; }
        public int LookbackDays { get; set; }
        public string AppName { get; set; } = "Tekion";
        public string ScraperKey { get; set; }
        /// <summary>
        /// There is one compare table, Tekion_RO, keyed on Id.
        /// </summary>
        public CompareDetails[] CompareDetails { get; set; } = [new() { TableName = "Tekion_RO", CompareKeys = "Id" }];
        public int CurrentCompareDetailsIndex { get; set; }
        public string Schema { get; set; } = "dbo.";
    }

    private readonly SqlStandIn sql;

    public RepositoryTests(Server server) => sql = server.Sql;

    private SocialMediaDataRepository Social(SocialConfig config)
    {
        var options = new SocialMediaJobConfigOptions();
        options.Configure(config);
        return new SocialMediaDataRepository(options, sql.ConnectionStrings, NullLogger<SocialMediaDataRepository>.Instance);
    }

    private static OnlineSMSJobConfigOptions Online(OnlineConfig config)
    {
        var options = new OnlineSMSJobConfigOptions();
        options.Configure(config);
        return options;
    }

    [Fact]
    public void Review_accounts_by_site_list_and_lookback_then_reviews_exported_read_back_and_status_set()
    {
        // A1 is a Google account that was never scraped, A2 is a Google account scraped today, and
        // A3 belongs to another site.
        sql.Execute("V2Reports", "INSERT INTO dbo.AcnmSMLoginInfo (AccID, CustomerID, SMSite, Url, LastScrapedOn) VALUES " +
            "('A1', 'C1', 'Google', 'u1', NULL), ('A2', 'C2', 'Google', 'u2', GETDATE()), ('A3', 'C3', 'Yelp', 'u3', NULL)");

        // With a 3-day lookback, A2 drops out because it was scraped today, and A3 always drops
        // out because of its site. Without a lookback both Google accounts come back. Naming C2
        // returns it despite the lookback, with Diff 0.
        Assert.Equal(["A1"], Social(new() { LookbackDays = 3 }).GetCustomers().AsEnumerable().Select(r => r["AccountId"]));
        Assert.Equal(["A1", "A2"], Social(new()).GetCustomers().AsEnumerable().Select(r => r["AccountId"]).Order());
        var named = Social(new() { LookbackDays = 3, CustomerList = "C2" }).GetCustomers();
        Assert.Equal(0, Assert.Single(named.AsEnumerable())["Diff"]);

        var repo = Social(new());
        var table = repo.GetData("A1");
        // Values are positional in GetData's column order. The 5000-character comment checks that
        // long text survives the export.
        table.Rows.Add("A1", "C1", "Google", "Ann", null, null, "2024-01-05", new string('x', 5000), "5", DateTime.Now);
        Assert.Equal(1, repo.ExportData(table));
        var stored = repo.GetData("A1");
        Assert.Equal(5000, ((string)Assert.Single(stored.AsEnumerable())["Comments"]).Length);
        Assert.Equal(typeof(DateTime), stored.Columns["ScrapedOn"]!.DataType);

        // SetStatus writes the status and also stamps LastScrapedOn with today's date.
        repo.SetStatus("A1", "exported");
        var account = sql.Query("V2Reports", "SELECT Status, LastScrapedOn FROM dbo.AcnmSMLoginInfo WHERE AccID='A1'").Rows[0];
        Assert.Equal("exported", account["Status"]);
        Assert.Equal(DateTime.Today, ((DateTime)account["LastScrapedOn"]).Date);
    }

    [Fact]
    public void Shop_accounts_tables_and_last_updated_marks()
    {
        // S3 belongs to another app, so it is never returned for this configuration.
        sql.Execute("AutoRepairSMS", "INSERT INTO dbo.OnlineSMSLoginInfo (CustomerID, AppName) VALUES ('S1', 'Tekion'), ('S2', 'Tekion'), ('S3', 'ShopMonkey')");
        var options = Online(new() { LookbackDays = 2 });
        var accounts = new OnlineSMSAccountRepository(options, sql.ConnectionStrings, NullLogger<OnlineSMSAccountRepository>.Instance);
        var data = new OnlineSMSDataRepository(options, sql.ConnectionStrings, NullLogger<OnlineSMSAccountRepository>.Instance);

        Assert.Null(data.GetLastUpdated("S1", "Tekion_RO"));
        data.SetLastUpdated("S1", "Tekion_RO", new DateTime(2020, 1, 1));
        data.SetLastUpdated("S2", "Tekion_RO", DateTime.Now.AddDays(-1));
        // A second mark for S1 replaces the first instead of adding a row, which is why the table
        // ends with two rows.
        data.SetLastUpdated("S1", "Tekion_RO", DateTime.Now.AddDays(-5));
        Assert.Equal(DateTime.Today.AddDays(-5), data.GetLastUpdated("S1", "Tekion_RO")!.Value.Date);
        // With a 2-day lookback, S2 (marked 1 day ago) drops out and S1 (marked 5 days ago) stays.
        Assert.Equal(["S1"], accounts.GetCustomers().AsEnumerable().Select(r => r["CustomerID"]));
        Assert.Equal(2, sql.Query("AutoRepairSMS", "SELECT * FROM dbo.LastUpdateOnlineSms").Rows.Count);

        var schema = data.GetSchema(["Tekion_RO", "Tekion_Jobs"]);
        // Tables come back in the order they were requested, with typed columns such as the
        // decimal TotalDiscount.
        Assert.Equal(["Tekion_RO", "Tekion_Jobs"], schema.Tables.Cast<DataTable>().Select(t => t.TableName));
        Assert.Equal(typeof(decimal), schema.Tables["Tekion_RO"]!.Columns["TotalDiscount"]!.DataType);
        var ro = schema.Tables["Tekion_RO"]!;
        ro.Rows.Add("S1", "r1", "100", null, null, null, 1700000000000L, 12.5m);
        Assert.Equal(1, data.PutData("Tekion_RO", ro));
        Assert.Equal(12.5m, Assert.Single(data.GetData("S1", "Tekion_RO").AsEnumerable())["TotalDiscount"]);
        var ids = data.GetData("S1", "Tekion_RO", ["Id", "RoNo"]);
        var probe = ro.Clone();
        Assert.Contains(probe.Rows.Add("S1", "r1", "100"), ids);
    }

    [Fact]
    public void Vins_to_decode_and_decoded_vins()
    {
        // Three rows go in, but GetVinsToDecode returns two. Exporting a decoded row with the
        // values shared by the first two rows leaves only the third VIN.
        sql.Execute("AutoRepairSMS", "INSERT INTO dbo.VinsToDecode VALUES ('1HGCM82633A004352', '1HGCM826', '3'), ('1HGCM82633A004353', '1HGCM826', '3'), ('JH4KA7561PC008269', 'JH4KA756', 'P')");
        var repo = new AutoRepairSmsRepository(sql.ConnectionStrings, NullLogger<AutoRepairSmsRepository>.Instance);

        Assert.Equal(2, repo.GetVinsToDecode().Rows.Count);
        var decoded = repo.GetVinTableSchema();
        decoded.Rows.Add(2003, "Honda", "Accord", "EX", "1HGCM826", "3", true);
        Assert.Equal(1, repo.ExportVins(decoded));
        Assert.Equal("JH4KA7561PC008269", Assert.Single(repo.GetVinsToDecode().AsEnumerable())["Vin"]);
    }

    [Fact]
    public async Task Table_sync_copies_only_missing_rows_and_truncates_first_when_asked()
    {
        // The source has an extra column and rows 1 and 2. The target has only row 1, with a
        // different name.
        sql.Execute("AutoRepairSMS", "CREATE TABLE SyncSource (Id INT, Name NVARCHAR(50), Extra NVARCHAR(50)); CREATE TABLE SyncTarget (Id INT, Name NVARCHAR(50));" +
            "INSERT INTO SyncSource VALUES (1, 'a', 'x'), (2, 'b', 'y'); INSERT INTO SyncTarget VALUES (1, 'old')");
        var sync = new SqlTableSyncService(sql.ConnectionString("AutoRepairSMS"), sql.ConnectionString("AutoRepairSMS"));

        // The first sync copies only Id 2, because Id 1 already exists by key, and the second
        // copies nothing. With TruncateBeforeLoad, both rows are copied again, and Id 1's name
        // becomes "a". The Extra column, absent from the target, does not stop the copy.
        Assert.Equal(1, await sync.TransferDataAsync(new() { SourceTable = "SyncSource", DestinationTable = "SyncTarget", CompareKeys = "Id" }));
        Assert.Equal(0, await sync.TransferDataAsync(new() { SourceTable = "SyncSource", DestinationTable = "SyncTarget", CompareKeys = "Id" }));
        Assert.Equal(2, await sync.TransferDataAsync(new() { SourceTable = "SyncSource", DestinationTable = "SyncTarget", CompareKeys = "Id", TruncateBeforeLoad = true }));
        Assert.Equal(["a", "b"], sql.Query("AutoRepairSMS", "SELECT Name FROM SyncTarget ORDER BY Id").AsEnumerable().Select(r => r["Name"]));
    }
}
