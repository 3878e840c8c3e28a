using Newtonsoft.Json.Linq;

namespace ELVIREN.Tests;

public class BatchJobTests
{
    [Fact]
    public void List_prints_the_jobs_as_the_node_reads_them()
    {
        // The "list -jv" output must be a single JSON object, and the four job types must appear
        // in exactly this order.
        var (exit, output, error) = new BatchRun().Run("list", "-jv");
        Assert.Equal(0, exit);
        Assert.Empty(error);
        var jobs = JObject.Parse(output);
        Assert.False(string.IsNullOrEmpty((string)jobs["ClientVersion"]));
        Assert.Equal(["SocialMediaScraper", "OnlineSMSScraper", "VinDecoder", "TableSync"], jobs["Jobs"]!.Select(j => (string)j["JobType"]!));
    }

    /// <summary>
    /// Each name becomes one review block carrying a 5.0 rating, the date "a week ago" and the
    /// comment "Great &amp;amp; quick". The assertions expect that comment decoded to "Great &amp;
    /// quick". The page's next token sits in data-next-page-token.
    /// </summary>
    internal static string GooglePage(string nextToken, params string[] names) =>
        "<html><style></style><span class='z5jxId'>3 reviews</span><span class='Aq14fc'>4.7</span>" + string.Concat(names.Select(n =>
            $"<div class='gws-localreviews__google-review'><div class='jxjCjc'><div><a>{n}</a></div><div></div><div><div><div>" +
            "<div><span aria-label='Rated 5.0 out of 5,'></span><span>a week ago</span></div><div><span>Great &amp; quick</span></div>" +
            $"</div></div></div></div></div>")) + $"<div data-next-page-token='{nextToken}'></div></div></html>";

    /// <summary>
    /// The first route matches a query with an empty next_page_token, and the second matches the
    /// token "tok2" that page1 carries. Both require feature_id:0x1:0x2, the lrd value in the login
    /// URL the test inserts.
    /// </summary>
    internal static WebStandIn GoogleSite() => new(
        "GET https://www.google.co.in/async/reviewDialog?*feature_id:0x1:0x2,next_page_token:,* page1.html\n" +
        "GET https://www.google.co.in/async/reviewDialog?*feature_id:0x1:0x2,next_page_token:tok2,* page2.html\n",
        new Dictionary<string, string> { ["page1.html"] = GooglePage("tok2", "Ann", "Bob"), ["page2.html"] = GooglePage("", "Cy") });

    /// <summary>
    /// CompareKeys names the columns Name, Date and Comments for the review table the job writes
    /// to.
    /// </summary>
    internal static object ReviewJob(string site) => new
    {
        ScraperKey = "Scraper." + site,
        ScraperName = site,
        TableName = "SMReviews",
        CompareKeys = "Name,Date,Comments",
    };

    [Fact]
    public void Google_reviews_from_an_account_into_the_review_table_and_fetch_then_export_stores_none_twice()
    {
        using var sql = new SqlStandIn();
        using var google = GoogleSite();
        // This login row ties account A1 and customer C1 to the Google URL whose lrd fragment the
        // routes expect.
        sql.Execute("V2Reports", "INSERT INTO AcnmSMLoginInfo (AccID, CustomerID, SMSite, Url) VALUES ('A1', 'C1', 'Google', 'https://www.google.com/search?q=shop#lrd=0x1:0x2,1')");
        var batch = new BatchRun(google);
        var config = BatchRun.Config(sql, "SocialMediaScraper", ReviewJob("Google"));

        // The default ALL mode stores all three reviews and leaves the login row's status
        // "exported".
        batch.Run(config);
        var reviews = sql.Query("CSI03", "SELECT * FROM SMReviews ORDER BY Name");
        Assert.Equal(["Ann", "Bob", "Cy"], reviews.AsEnumerable().Select(r => r["Name"]));
        Assert.Equal(["A1", "C1", "Google", "a week ago", "Great & quick", "5"], new[] { "AccountID", "CustomerID", "SMSite", "Date", "Comments", "Rating" }.Select(c => reviews.Rows[0][c]));
        Assert.Equal("exported", sql.Query("V2Reports", "SELECT Status FROM AcnmSMLoginInfo").Rows[0][0]);

        // A FETCH run moves the status to "completed", and a later EXPRT run still leaves three
        // rows. Across all three runs the site sees three requests in total.
        batch.Run(config, "FETCH");
        Assert.Equal("completed", sql.Query("V2Reports", "SELECT Status FROM AcnmSMLoginInfo").Rows[0][0]);
        batch.Run(config, "EXPRT");
        Assert.Equal(3, sql.Query("CSI03", "SELECT * FROM SMReviews").Rows.Count);
        Assert.Equal(3, google.Requests.Length);
    }

    [Fact]
    public void Vin_decoding_from_vins_to_decode_into_decoded_rows()
    {
        using var sql = new SqlStandIn();
        using var rsp = new WebStandIn("POST /api/login login.json 200 application/json\nGET /api/vin/1HGCM82633A004352 vin.json 200 application/json\n",
            new Dictionary<string, string> { ["login.json"] = """{"token":"t1"}""", ["vin.json"] = """{"year":"2003","make":"Honda","model":"Accord","trim":"EX"}""" });
        sql.Execute("AutoRepairSMS", "INSERT INTO VinsToDecode VALUES ('1HGCM82633A004352', '1HGCM826', '3'), ('JH4KA7561PC008269', 'JH4KA756', 'P')");
        var config = BatchRun.Config(sql, "VinDecoder", new { });
        // RSP is added after Config because Config builds only its fixed keys. BaseURL ends in
        // "/".
        config["RSP"] = new { BaseURL = rsp.Url + "/", DefaultUsername = "u", DefaultPassword = "p" };

        new BatchRun().Run(config);

        var decoded = sql.Query("AutoRepairSMS", "SELECT * FROM ACES_Vin8_FromAPI ORDER BY Vin8");
        // The first row, in column order, holds year, make, model, trim, Vin8, a third value and
        // Success. The failed VIN gets a null make and Success false.
        Assert.Equal([2003, "Honda", "Accord", "EX", "1HGCM826", "3", true], decoded.Rows[0].ItemArray);
        Assert.Equal([DBNull.Value, "JH4KA756", false], new[] { "Amake", "Vin8", "Success" }.Select(c => decoded.Rows[1][c]));
        Assert.Empty(sql.Query("AutoRepairSMS", "SELECT * FROM ACES_V8_Missing_Vins").Rows);
    }

    [Fact]
    public void Table_sync_between_the_two_connections_the_config_names()
    {
        using var sql = new SqlStandIn();
        // The source table has rows 1 and 2 and the destination only row 1, so a sync should add
        // "b".
        sql.Execute("V2Reports", "CREATE TABLE Shops (Id INT, Name NVARCHAR(50)); INSERT INTO Shops VALUES (1, 'a'), (2, 'b')");
        sql.Execute("CSI03", "CREATE TABLE Shops (Id INT, Name NVARCHAR(50)); INSERT INTO Shops VALUES (1, 'a')");
        var config = BatchRun.Config(sql, "TableSync", new
        {
            SourceConnection = "V2ReportsConnectionString",
            DestinationConnection = "CSI03ConnectionString",
            TableSyncDetails = new[] { new { SourceTable = "Shops", DestinationTable = "Shops", CompareKeys = "Id" } },
        });

        new BatchRun().Run(config);

        Assert.Equal(["a", "b"], sql.Query("CSI03", "SELECT Name FROM Shops ORDER BY Id").AsEnumerable().Select(r => r["Name"]));
    }
}
