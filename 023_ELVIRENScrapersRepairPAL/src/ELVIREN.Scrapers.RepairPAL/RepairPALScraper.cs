using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using System.Data;

namespace ELVIREN.Scrapers.RepairPAL;

// Follows the schema.org microdata that RepairPAL's shop review pages (repairpal.com/<shop>?page=N) publish for their reviews:
// each review an element with itemprop=review, holding author/name, datePublished, reviewRating/ratingValue and
// reviewBody; the total in the business's aggregateRating/reviewCount; the next page behind a[rel=next].
public class RepairPALScraper : ISocialMediaScraper
{
    private readonly IWebPageRenderer pageRenderer;
    private readonly ILogger logger;

    public RepairPALScraper(IWebPageRenderer pageRenderer, ILogger<RepairPALScraper> logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        var output = DataTableUtils.CreateDefaultTable();
        var nextPageUrl = url;
        var pageNumber = 0;

        while (!string.IsNullOrEmpty(nextPageUrl))
        {
            logger.LogDebug("Fetching page {Current}", ++pageNumber);
            var html = await pageRenderer.RenderHTML(nextPageUrl);
            var next = ExtractPage(html, output, validator);
            nextPageUrl = string.IsNullOrEmpty(next) ? "" : new Uri(new Uri(url), next).ToString();
        }

        return output;
    }

    private string ExtractPage(string html, DataTable output, IExistingDataValidator validator)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        var root = doc.DocumentNode;

        var reviews = root.SelectNodes("//*[@itemprop='review']");
        if (reviews == null)
        {
            logger.LogDebug("No reviews found");
            return "";
        }

        var count = root.SelectSingleNode("//*[@itemprop='aggregateRating']//*[@itemprop='reviewCount']");
        var total = ReviewUtils.ParseInteger(count?.GetAttributeValue("content", count.InnerText) ?? "");
        var newRows = new List<DataRow>(reviews.Count);
        foreach (var review in reviews)
        {
            var row = output.NewRow();
            row["Name"] = Property(review, "author").FormatText();
            row["Date"] = Property(review, "datePublished").FormatDate();
            row["Comments"] = Property(review, "reviewBody").RemoveMultipleSpace().FormatText();
            row["Rating"] = ReviewUtils.FormatRatings(Property(review, "ratingValue"));
            output.Rows.Add(row);
            newRows.Add(row);
        }
        logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, total);

        var next = root.SelectSingleNode("//a[@rel='next']")?.GetAttributeValue("href", "") ?? "";
        if ((total > 0 && output.Rows.Count >= total) || validator.SkipOnMatchFound(newRows))
        {
            return "";
        }
        return next;
    }

    private static string Property(HtmlNode review, string name)
    {
        var node = review.SelectSingleNode($".//*[@itemprop='{name}']");
        return node?.GetAttributeValue("content", node.InnerText);
    }
}
