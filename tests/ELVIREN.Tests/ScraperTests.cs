/*
 * Checks the review-site scrapers one at a time, outside any batch job, by calling GetReviews and
 * reading the DataTable it returns. The first test serves Kukui automotive pages over HTTP from a
 * Listener through HttpClientRendererWrapper, then checks both the rows and the addresses that
 * were requested. The second test feeds each scraper one fixed page through SamePage. It expects
 * an empty or short result when the page has no reviews or lacks a part. EmptyValidator supplies
 * the validator that both tests pass in.
 */
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Carfax;
using ELVIREN.Scrapers.Carwise;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Google;
using ELVIREN.Scrapers.HttpClient;
using ELVIREN.Scrapers.Kukui;
using ELVIREN.Scrapers.Loc8NearMe;
using ELVIREN.Scrapers.Yelp;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELVIREN.Tests;

public class ScraperTests
{
    /// <summary>
    /// Compares rows only on the given key columns, against a table that Lazy builds from
    /// DataTableUtils.CreateDefaultTable the first time it is read. The tests expect every scraped
    /// row back, so that table holds none of them.
    /// </summary>
    internal static ExistingDataValidator EmptyValidator(params string[] keys) =>
        new(true, new ColumnDataRowComparer(keys), new Lazy<DataTable>(() => Scrapers.Core.Utils.DataTableUtils.CreateDefaultTable()), null);

    internal static HttpClientRendererWrapper Renderer() => new(new ProxyCredentials(), [], NullLogger.Instance);

    /// <summary>
    /// Builds one Kukui automotive page with a votes total fixed at 3 and one review per name.
    /// Every review has the same date, rating 5 and an HTML-escaped body. The pager shows the
    /// current page and, only when next is not null, a link to next. For example, KukuiPage(1, url,
    /// "Ann", "Bob") gives two reviews and a link to url.
    /// </summary>
    private static string KukuiPage(int current, string next, params string[] names) =>
        "<html><meta itemprop='votes' content='3'>" + string.Concat(names.Select(n =>
            $"<div class='row review'><div class='author'><span>{n}</span></div><div class='date'><span>March 1, 2024</span></div>" +
            $"<div itemprop='reviewRating'><span>5</span></div><p itemprop='reviewBody'>Good &amp; fast</p></div>")) +
        $"<div class='pager'><span class='currentpage'>{current}</span>{(next == null ? "" : $"<a href='{next}'>2</a>")}</div></html>";

    [Fact]
    public async Task Kukui_automotive_reads_the_pages_of_the_address_it_is_given_until_the_total()
    {
        var pages = new Dictionary<string, string>();
        using var site = new Listener(pages);
        // The pages are added after the Listener is made because their next links need site.Url.
        // Page 2 links on to a third address that has no page.
        pages["/reviews"] = KukuiPage(1, site.Url + "/reviews?page=2", "Ann", "Bob");
        pages["/reviews?page=2"] = KukuiPage(2, site.Url + "/reviews?page=3", "Cy");
        var scraper = new AutomotiveScraper(Renderer(), NullLogger.Instance);

        var table = await scraper.GetReviews(site.Url + "/reviews", EmptyValidator("Name"));

        Assert.Equal(["Ann", "Bob", "Cy"], table.AsEnumerable().Select(r => r["Name"]));
        // The written-out date is expected back in year-month-day form, with the escaped ampersand
        // decoded.
        Assert.Equal("2024-03-01", table.Rows[0]["Date"]);
        Assert.Equal("Good & fast", table.Rows[0]["Comments"]);
        // The votes total of 3 is reached on page 2, so the third address is never requested and
        // only two requests are recorded.
        Assert.Equal(["/reviews", "/reviews?page=2"], site.Requests);
    }

    /// <summary>Hands every address the same page, but Loc8NearMe's comments call, which gets nothing.</summary>
    private class SamePage(string html) : IWebPageRenderer
    {
        /// <summary>
        /// A scraper that calls GetResponse fails its test with NotSupportedException.
        /// </summary>
        public ValueTask<IWebPageResponse> GetResponse(string url, Func<IWebPageResponse, bool> isCorrectPage) => throw new NotSupportedException();
        public ValueTask<string> RenderHTML(string url) => ValueTask.FromResult(url.Contains("request_controller") ? "" : html);
        public ValueTask<string> RenderHTML(string url, string selector) => RenderHTML(url);
        public void SetRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers) { }
    }

    /// <summary>
    /// Reduces each scraped row to Name and Rating joined by a bar, such as "Ann|5".
    /// </summary>
    private static async Task<string[]> Scrape(Func<IWebPageRenderer, ISocialMediaScraper> scraper, string url, string html) =>
        (await scraper(new SamePage(html)).GetReviews(url, EmptyValidator("Name"))).AsEnumerable().Select(r => r["Name"] + "|" + r["Rating"]).ToArray();

    [Fact]
    public async Task Review_pages_without_reviews_or_with_a_part_missing_end_the_scrape_with_what_they_hold()
    {
        Assert.Empty(await Scrape(r => new CarfaxScraper(r, NullLogger<CarfaxScraper>.Instance), "https://www.carfax.com/Reviews-Shop",
            """<script type="application/ld+json">{"@type":"AutomotiveBusiness"}</script>"""));
        Assert.Empty(await Scrape(r => new CarwiseScraper(r, NullLogger<CarwiseScraper>.Instance), "https://www.carwise.com/shop/", "<span id='review-count'><span class='text'>0</span></span>"));
        const string google = "https://www.google.com/search?q=shop#lrd=0x1:0x2,1";
        Assert.Empty(await Scrape(r => new GoogleScraper(r, NullLogger<GoogleScraper>.Instance), google, "<style></style><span class='z5jxId'>0 reviews</span><span class='Aq14fc'></span></div>"));
        // With the next-page token element removed, the Google scraper is expected to stop after
        // the one review the page holds.
        Assert.Equal(["Ann|5"], await Scrape(r => new GoogleScraper(r, NullLogger<GoogleScraper>.Instance), google, BatchJobTests.GooglePage("", "Ann").Replace("<div data-next-page-token=''></div>", "")));
        Assert.Empty(await Scrape(r => new AutomotiveScraper(r, NullLogger.Instance), "https://shop.test/reviews", "<meta itemprop='votes' content='0'>"));
        Assert.Empty(await Scrape(r => new YelpScraper(r, NullLogger<YelpScraper>.Instance), "https://www.yelp.com/biz/shop",
            "<div data-testid='BizHeaderReviewCount'><span class='y-css-19xonnr'>0</span><span class='y-css-1sxue3w'><a>0 reviews</a></span></div>"));
        const string loc8 = "https://www.loc8nearme.com/ca/shop/123/comments";
        Assert.Empty(await Scrape(r => new Loc8NearMeScraper(r, NullLogger<Loc8NearMeScraper>.Instance), loc8, "<div class='recomend'></div>"));
        // SamePage answers the comments call with an empty string, so only the review on the page
        // is read. That review has no star elements, so its rating is 0.
        Assert.Equal(["Ann|0"], await Scrape(r => new Loc8NearMeScraper(r, NullLogger<Loc8NearMeScraper>.Instance), loc8,
            "<div class='recomend'><ul class='popular-list'><li><div><span class='pb_loc'><i>May 1, 2024 by Ann</i></span></div><div>Nice</div></li></ul></div>"));
    }
}
