/*
 * Runs each review-site scraper as a full SocialMediaScraper batch job and checks the reviews it
 * saves. Run puts an AcnmSMLoginInfo account in V2Reports and serves the site's pages from
 * WebStandIn routes and files. It then runs the job twice and returns the first read of SMReviews
 * in CSI03. AssertRows compares each row as its values joined by bars. Tests that set browser
 * start Chromium and pass its RemoteURL as the Playwright setting. blockingProxyFirst puts two
 * failing proxies ahead of the working one.
 */
namespace ELVIREN.Tests;

/// <summary>Each review site as a batch job: an account in V2Reports, its pages from the web stand-in, reviews in CSI03.</summary>
public class SiteJobTests
{
    /// <param name="blockingProxyFirst">a proxy that answers 403 to everything, then one that answers 429 to the url, stand first in proxies.txt</param>
    private static DataTable Run(string site, string url, string routes, Dictionary<string, string> files, string layout = "", bool browser = false, bool blockingProxyFirst = false)
    {
        using var sql = new SqlStandIn();
        using var web = new WebStandIn(routes, files);
        // Answers 403 to any GET. It and the 429 server below are made only when
        // blockingProxyFirst is set, and both share web's CaFile.
        using var blocking = blockingProxyFirst ? new WebStandIn("GET * blocked.html 403", new Dictionary<string, string> { ["blocked.html"] = "blocked" }, web.CaFile) : null;
        using var throttling = blockingProxyFirst ? new WebStandIn($"GET {url} slow.html 429", new Dictionary<string, string> { ["slow.html"] = "too many requests" }, web.CaFile) : null;
        using var chromium = browser ? new Chromium() : null;
        // Layout stays empty unless a test names one; the Kukui tests pass ZAPI or Automotive.
        sql.Execute("V2Reports", $"INSERT INTO AcnmSMLoginInfo (AccID, CustomerID, SMSite, Url, Layout) VALUES ('A1', 'C1', '{site}', '{url}', '{layout}')");
        var batch = new BatchRun(web);
        // The order in proxies.txt is the 403 proxy, then the 429 one, then the working server, so
        // the pages are reached only after both are passed. The check after the runs requires each
        // of the two to have seen at least one request.
        if (blocking != null) File.WriteAllText(Path.Combine(batch.Folder, "proxies.txt"), $"{blocking.Url}\n{throttling.Url}\n{web.Url}\n");
        var config = BatchRun.Config(sql, "SocialMediaScraper", BatchJobTests.ReviewJob(site));
        if (chromium != null) config["Playwright"] = new { chromium.RemoteURL };

        batch.Run(config);
        var first = sql.Query("CSI03", "SELECT Name, Date, Comments, Rating FROM SMReviews WHERE AccountID = 'A1' ORDER BY Name");
        batch.Run(config);
        // After the second run, the whole SMReviews table must hold no more rows than the first
        // run saved for A1, so no review is stored twice.
        Assert.Equal(first.Rows.Count, sql.Query("CSI03", "SELECT * FROM SMReviews").Rows.Count);
        Assert.Equal("exported", sql.Query("V2Reports", "SELECT Status FROM AcnmSMLoginInfo").Rows[0][0]);
        Assert.True(blocking == null || (blocking.Requests.Length > 0 && throttling.Requests.Length > 0));
        return first;
    }

    /// <summary>
    /// Joins each row's values with bars, in the column order the query selects.
    /// </summary>
    private static void AssertRows(DataTable table, params string[] rows) =>
        Assert.Equal(rows, table.AsEnumerable().Select(r => string.Join("|", r.ItemArray)));

    [Fact]
    public void Carfax()
    {
        // The star rating comes from the aria-label and the date from the text after "on". The
        // doubled space in the message is expected to collapse in the saved comment.
        static string Review(string name) => "<section class='review-item_card__pvmIS'><div class='review-item_cardRow__OV2vE'><div aria-label='Star rating: 4.5 out of 5'></div></div>" +
            $"<span class='review-item_user__Eo3Vz'>{name}</span><div><span><span>x</span><span>on January 5, 2024</span></span></div><span class='review-item_message__EtvKw'>Fine  work</span></section>";
        const string head = """<script type="application/ld+json">{"@type":"AutomotiveBusiness","aggregateRating":{"ratingValue":"4.5","reviewCount":2}}</script>""";
        // Page 1's next link is relative to the host, so the scraper must join the two to request
        // the page-2 route.
        AssertRows(Run("Carfax", "https://www.carfax.com/Reviews-Shop", "GET https://www.carfax.com/Reviews-Shop p1.html\nGET https://www.carfax.com/Reviews-Shop?page=2 p2.html",
            new() { ["p1.html"] = head + Review("Ann") + "<nav class='pagination'><a aria-label='Go to next page' href='/Reviews-Shop?page=2'>2</a></nav>", ["p2.html"] = head + Review("Bob") }, browser: true),
            "Ann|2024-01-05|Fine work|4.5", "Bob|2024-01-05|Fine work|4.5");
    }

    [Fact]
    public void Carwise()
    {
        // The saved comment joins three parts with " | ": the metric rating, read from the class
        // suffix 4_5 as 4.5, then the header, then the comment text.
        static string Page(string name, string next) => "<span id='review-count'><span class='text'>2</span></span><div itemprop='review'><meta itemprop='datePublished' content='2024-02-03'>" +
            $"<div itemprop='author'><span itemprop='name'>{name}</span></div><div itemprop='reviewRating'><meta itemprop='ratingValue' content='5'></div>" +
            "<div itemprop='reviewBody'><b class='header'>Service</b><i class='metric-rating-val profile-rating-breakdown-4_5'></i><p class='comment'>Quick</p></div></div>" +
            $"<div class='pagination'>{next}</div>";
        AssertRows(Run("Carwise", "https://www.carwise.com/auto-repair-shops/shop/", "GET https://www.carwise.com/auto-repair-shops/shop/ p1.html\nGET https://www.carwise.com/p2 p2.html",
            new() { ["p1.html"] = Page("Ann", "<a title='next' href='/p2'>next</a>"), ["p2.html"] = Page("Bob", "") }),
            "Ann|2024-02-03|4.5 | Service | Quick|5", "Bob|2024-02-03|4.5 | Service | Quick|5");
    }

    [Fact]
    public void DealerRater()
    {
        // The rating-50 class gives 5, the h3 title and review text are joined with " | ", and the
        // "- " before the name is dropped.
        static string Page(string name, string next) => $"<div class='review-entry'><div class='review-date'><div>March 1, 2024</div></div><div class='rating-static rating-50'></div>" +
            $"<h3>Great</h3><p class='review-content'>Fast</p><span class='notranslate'>- {name}</span></div>{next}";
        AssertRows(Run("DealerRater", "https://www.dealerrater.com/dealer/Shop-review-1/", "GET https://www.dealerrater.com/dealer/Shop-review-1/ p1.html\nGET https://www.dealerrater.com/dealer/Shop-review-1/page2/ p2.html",
            new() { ["p1.html"] = Page("Ann", "<a rel='next' href='page2/'>next</a>"), ["p2.html"] = Page("Bob", "") }),
            "Ann|2024-03-01|Great | Fast|5", "Bob|2024-03-01|Great | Fast|5");
    }

    /// <summary>
    /// RepairPAL and SureCritic read the same itemprop markup, so both tests serve this page and
    /// expect the same rows. A next of ?page=2 is appended to the shop address.
    /// </summary>
    private static string Microdata(string name, string next) => "<div itemprop='review'><span itemprop='author'>" + name + "</span><meta itemprop='datePublished' content='2024-04-02'>" +
        "<meta itemprop='ratingValue' content='3'><p itemprop='reviewBody'>Okay</p></div>" + next;

    [Fact]
    public void RepairPAL() => AssertRows(Run("RepairPAL", "https://repairpal.com/shop", "GET https://repairpal.com/shop p1.html\nGET https://repairpal.com/shop?page=2 p2.html",
        new() { ["p1.html"] = Microdata("Ann", "<a rel='next' href='?page=2'>2</a>"), ["p2.html"] = Microdata("Bob", "") }),
        "Ann|2024-04-02|Okay|3", "Bob|2024-04-02|Okay|3");

    [Fact]
    public void SureCritic() => AssertRows(Run("SureCritic", "https://www.surecritic.com/reviews/shop", "GET https://www.surecritic.com/reviews/shop p1.html\nGET https://www.surecritic.com/reviews/shop?page=2 p2.html",
        new() { ["p1.html"] = Microdata("Ann", "<a rel='next' href='?page=2'>2</a>"), ["p2.html"] = Microdata("Bob", "") }),
        "Ann|2024-04-02|Okay|3", "Bob|2024-04-02|Okay|3");

    /// <summary>
    /// The first review's rating counts its two checked spans. Further comments come from POST
    /// calls to request_controller: the route for offset 1 gives Bob, and the one for offset 2
    /// gives an empty answer that ends the scrape. Bob's 80% is saved as 4 out of 5.
    /// </summary>
    [Fact]
    public void Loc8NearMe() => AssertRows(Run("Loc8NearMe", "https://www.loc8nearme.com/ca/shop/123/comments",
        "GET https://www.loc8nearme.com/ca/shop/123/comments p1.html\nPOST https://www.loc8nearme.com/request_controller.php?q=moreComments more.json 200 application/json \"offset\":1\n" +
        "POST https://www.loc8nearme.com/request_controller.php?q=moreComments end.json 200 application/json \"offset\":2",
        new()
        {
            ["p1.html"] = "<div class='recomend'><ul class='popular-list'><li><div><span class='checked'></span><span class='checked'></span><span class='pb_loc'><i>May 1, 2024 by Ann</i></span></div><div>Nice</div></li></ul></div>",
            ["more.json"] = """[{"author":"Bob","date":"May 2, 2024","text":"Good","rating":"80%"}]""",
            ["end.json"] = "",
        }),
        "Ann|2024-05-01|Nice|2", "Bob|2024-05-02|Good|4");

    [Fact]
    public void Yelp()
    {
        // The count comes from the header, each review's stars from its aria-label, and the city
        // span is not saved.
        static string Page(string name, string next) => "<div data-testid='BizHeaderReviewCount'><span class='y-css-19xonnr'>4.0</span><span class='y-css-1sxue3w'><a>2 reviews</a></span></div>" +
            $"<ul><li class='y-css-1sqelp2'><div class='y-css-mhg9c5'><div class='y-css-dnttlc' aria-label='4 star rating'></div><a class='y-css-1x1e1r2'>{name}</a>" +
            "<span class='y-css-1wfz87z'>Austin, TX</span><span class='y-css-1d8mpv1'>Jun 1, 2024</span><div class='y-css-1pnalxe'><p><span class='raw__09f24__T4Ezm'>Solid</span></p></div></div></li></ul>" +
            $"<div class='pagination'>{next}</div>";
        // The scraper requests the business address with sort_by=date_desc added, so the routes
        // are written with it. The next link adds start=10.
        AssertRows(Run("Yelp", "https://www.yelp.com/biz/shop", "GET https://www.yelp.com/biz/shop?sort_by=date_desc p1.html\nGET https://www.yelp.com/biz/shop?sort_by=date_desc&start=10 p2.html",
            new() { ["p1.html"] = Page("Ann", "<a class='next-link' href='/biz/shop?sort_by=date_desc&start=10'>next</a>"), ["p2.html"] = Page("Bob", "") }, browser: true),
            "Ann|2024-06-01|Solid|4", "Bob|2024-06-01|Solid|4");
    }

    /// <summary>
    /// Two ZAPI reviews; each saved name joins firstName and lastName with a space.
    /// </summary>
    private const string Zapi = """{"pagination":{"pageNumber":1,"totalRows":2},"reviews":[{"firstName":"Ann","lastName":"Lee","publishedDate":"2024-07-01","content":"Top","rating":5},{"firstName":"Bob","lastName":"Ray","publishedDate":"2024-07-02","content":"Ok","rating":4}]}""";

    [Fact]
    public void Kukui_zapi_layout_finds_its_config_first()
    {
        // The page holds only a script that fetches the ZAPI address, which the scraper must find
        // before reading the JSON. This is the one test that starts behind the 403 and 429
        // proxies.
        AssertRows(Run("Kukui", "https://shop.test/reviews",
            "GET https://shop.test/reviews page.html\nGET https://zapi.kukui.com/api/v1/clients/c1/reviews?pageNumber=1&pageSize=100&locationId=7 zapi.json 200 application/json",
            new() { ["page.html"] = "<script>fetch('https://zapi.kukui.com/api/v1/clients/c1/reviews?pageNumber=1&pageSize=100&locationId=7')</script>", ["zapi.json"] = Zapi }, "ZAPI", browser: true, blockingProxyFirst: true),
            "Ann Lee|2024-07-01|Top|5", "Bob Ray|2024-07-02|Ok|4");
    }

    [Fact]
    public void Kukui_automotive_layout()
    {
        // A votes total of 1 makes the single review on the page the whole set, and its short
        // month/day/year date is read month first.
        AssertRows(Run("Kukui", "https://shop.test/reviews", "GET https://shop.test/reviews page.html",
            new() { ["page.html"] = "<meta itemprop='votes' content='1'><div class='row review'><div class='author'><span>Cy</span></div><div class='date'><span>8/1/2024</span></div><div itemprop='reviewRating'><span>5</span></div><p itemprop='reviewBody'>Yes</p></div>" }, "Automotive", browser: true),
            "Cy|2024-08-01|Yes|5");
    }
}
