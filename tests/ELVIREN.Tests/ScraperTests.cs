using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.HttpClient;
using ELVIREN.Scrapers.Kukui;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELVIREN.Tests;

public class ScraperTests
{
    internal static ExistingDataValidator EmptyValidator(params string[] keys) =>
        new(true, new ColumnDataRowComparer(keys), new Lazy<DataTable>(() => Scrapers.Core.Utils.DataTableUtils.CreateDefaultTable()), null);

    internal static HttpClientRendererWrapper Renderer() => new(new ProxyCredentials(), [], NullLogger.Instance);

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
        pages["/reviews"] = KukuiPage(1, site.Url + "/reviews?page=2", "Ann", "Bob");
        pages["/reviews?page=2"] = KukuiPage(2, site.Url + "/reviews?page=3", "Cy");
        var scraper = new AutomotiveScraper(Renderer(), NullLogger.Instance);

        var table = await scraper.GetReviews(site.Url + "/reviews", EmptyValidator("Name"));

        Assert.Equal(["Ann", "Bob", "Cy"], table.AsEnumerable().Select(r => r["Name"]));
        Assert.Equal("2024-03-01", table.Rows[0]["Date"]);
        Assert.Equal("Good & fast", table.Rows[0]["Comments"]);
        Assert.Equal(["/reviews", "/reviews?page=2"], site.Requests);
    }
}
