/*
 * Runs each review scraper against a Listener that serves two linked pages. Each test checks that
 * the scraper follows the next link once, stops on the page that has none, and turns the markup
 * into rows. Microdata builds itemprop markup used by both the RepairPAL and SureCritic tests, and
 * DealerRater gets class-based markup of its own. The last test drives the Playwright renderer
 * against a Chromium instance.
 */
using ELVIREN.Scrapers.DealerRater;
using ELVIREN.Scrapers.Playwright;
using ELVIREN.Scrapers.RepairPAL;
using ELVIREN.Scrapers.SureCritic;
using ELVIREN.Scrapers.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELVIREN.Tests;

public class ReviewScraperTests
{
    /// <summary>
    /// Each review has the date 2024-02-03, the rating 4 and the body "Fair  price" with a double
    /// space. With next set, the page ends with a rel=next link to ?page=2.
    /// </summary>
    private static string Microdata(bool next, params string[] names) =>
        "<div itemprop='aggregateRating'><meta itemprop='reviewCount' content='9'></div>" + string.Concat(names.Select(n =>
            $"<div itemprop='review'><span itemprop='author'><b itemprop='name'>{n}</b></span><meta itemprop='datePublished' content='2024-02-03'>" +
            "<div itemprop='reviewRating'><meta itemprop='ratingValue' content='4'></div><p itemprop='reviewBody'>Fair  price</p></div>")) +
        (next ? "<a rel='next' href='?page=2'>next</a>" : "");

    private static async Task AssertTwoPages(Func<string, Task<DataTable>> scrape, string first, string second, string path)
    {
        using var site = new Listener(new Dictionary<string, string> { [path] = first, [path + "?page=2"] = second });
        var table = await scrape(site.Url + path);
        Assert.Equal(["Ann", "Bob"], table.AsEnumerable().Select(r => r["Name"]));
        // The double space comes back as a single space, and the date and rating come back as they
        // appear on the page.
        Assert.Equal(["2024-02-03", "4", "Fair price"], new[] { "Date", "Rating", "Comments" }.Select(c => table.Rows[0][c].ToString()));
        // Exactly two requests, in this order, show that the scraper stops once a page has no next
        // link.
        Assert.Equal([path, path + "?page=2"], site.Requests);
    }

    [Fact]
    public Task RepairPAL_reads_pages_until_the_last() => AssertTwoPages(
        url => new RepairPALScraper(ScraperTests.Renderer(), NullLogger<RepairPALScraper>.Instance).GetReviews(url, ScraperTests.EmptyValidator("Name")),
        Microdata(true, "Ann"), Microdata(false, "Bob"), "/shop");

    [Fact]
    public Task SureCritic_reads_pages_until_the_last() => AssertTwoPages(
        url => new SureCriticScraper(ScraperTests.Renderer(), NullLogger<SureCriticScraper>.Instance).GetReviews(url, ScraperTests.EmptyValidator("Name")),
        Microdata(true, "Ann"), Microdata(false, "Bob"), "/reviews/shop");

    /// <summary>
    /// The assertions expect the class rating-40 to give the rating "4", the heading and content to
    /// be joined as "Fair | price", and the name to be read after the dash.
    /// </summary>
    private static string DealerRaterPage(string name, bool next) =>
        $"<div class='review-entry col-xs-12'><div class='review-date'><div class='italic'>February 03, 2024</div></div>" +
        $"<div class='rating-static rating-40'></div><h3>Fair</h3><p class='review-content'>price</p><span class='italic notranslate'>- {name}</span></div>" +
        (next ? "<a rel='next' href='/dealer/x-review-1/page2/'>next</a>" : "");

    [Fact]
    public async Task DealerRater_reads_pages_until_the_last()
    {
        using var site = new Listener(new Dictionary<string, string>
        {
            ["/dealer/x-review-1/"] = DealerRaterPage("Ann", true),
            ["/dealer/x-review-1/page2/"] = DealerRaterPage("Bob", false),
        });
        var table = await new DealerRaterScraper(ScraperTests.Renderer(), NullLogger<DealerRaterScraper>.Instance)
            .GetReviews(site.Url + "/dealer/x-review-1/", ScraperTests.EmptyValidator("Name"));
        Assert.Equal(["Ann", "Bob"], table.AsEnumerable().Select(r => r["Name"]));
        Assert.Equal(["2024-02-03", "4", "Fair | price"], new[] { "Date", "Rating", "Comments" }.Select(c => table.Rows[0][c].ToString()));
    }

    [Fact]
    public async Task Playwright_renderer_waits_for_a_late_selector_and_catches_a_request_the_page_makes()
    {
        using var chromium = new Chromium();
        using var site = new Listener(new Dictionary<string, string>
        {
            ["/page"] = "<html><body><script>setTimeout(() => document.body.innerHTML += '<p id=late>here</p>', 700);" +
                        "fetch('/api/v1/clients/c1/reviews?locationId=7');</script></body></html>",
            ["/api/v1/clients/c1/reviews?locationId=7"] = "{}",
        });
        var renderer = new PlaywrightRendererWrapper(new ProxyCredentials(), [], false, NullLogger.Instance, chromium.RemoteURL);

        Assert.Contains("<p id=\"late\">here</p>", await renderer.RenderHTML(site.Url + "/page", "#late"));
        // The predicate picks the page's fetch by URL from among all the responses the page
        // produces.
        var response = await renderer.GetResponse(site.Url + "/page", r => r.Url.Contains("/clients/"));
        Assert.Equal(site.Url + "/api/v1/clients/c1/reviews?locationId=7", response.Url);
        Assert.Equal(200, response.StatusCode);
    }
}
