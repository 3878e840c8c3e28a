/*
 * Scrapes reviews from server-rendered HTML pages, following the pager from page to page until a
 * stop condition is met. GetReviews renders each URL through the page renderer and hands the HTML
 * to ExtractPage. ExtractPage appends one row per review to the shared output table and returns
 * the next page's URL, or an empty string to stop. GetNextPageLink finds that URL from the pager
 * markup.
 */
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.Kukui;

public class AutomotiveScraper : ISocialMediaScraper
{
    readonly IWebPageRenderer pageRenderer;
    readonly ILogger logger;

    public AutomotiveScraper(IWebPageRenderer pageRenderer, ILogger logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    /// <summary>
    /// The loop runs at least once for the given url and ends when ExtractPage returns null or
    /// empty, so every stop decision is made inside ExtractPage.
    /// </summary>
    public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        DataTable output = DataTableUtils.CreateDefaultTable();
        string nextPageUrl = url;
        do
        {
            string html = await pageRenderer.RenderHTML(nextPageUrl);
            nextPageUrl = ExtractPage(html, output, validator);
        }
        while (!string.IsNullOrEmpty(nextPageUrl));
        return output;
    }

    private string ExtractPage(string html, DataTable output, IExistingDataValidator validator)
    {
        // The maintenance page is detected by plain text before any parsing, and it ends the whole
        // scrape rather than being retried.
        if (html.Contains("Website is currently under maintenance"))
        {
            logger.LogDebug("Website is currently under maintenance");
            return "";
        }
        HtmlDocument doc = new HtmlDocument();
        doc.LoadHtml(html);
        HtmlNode root = doc.DocumentNode;

        // The votes meta tag supplies the total review count; if it is missing or empty, the page
        // is treated as having no reviews and nothing is added.
        string count = root.SelectSingleNode("//meta[@itemprop='votes']")?.GetAttributeValue("content", "") ?? "";
        if (string.IsNullOrEmpty(count))
        {
            logger.LogDebug("No reviews found");
            return "";
        }
        int reviewCount = ReviewUtils.ParseInteger(count);

        var reviews = root.SelectNodes("//div[@class='row review']");
        if (reviews == null)
        {
            return "";
        }
        List<DataRow> newRows = new List<DataRow>(reviews.Count);
        foreach (HtmlNode review in reviews)
        {
            // Each review block must contain all four nodes; if one is absent, the InnerText
            // access throws and the scrape ends with an exception.
            string name = review.SelectSingleNode(".//div[@class='author']/span").InnerText;
            string date = review.SelectSingleNode(".//div[@class='date']/span").InnerText;
            string rating = review.SelectSingleNode(".//div[@itemprop='reviewRating']/span").InnerText;
            string comment = review.SelectSingleNode(".//p[@itemprop='reviewBody']").InnerText;

            DataRow row = output.NewRow();
            row["Name"] = ReviewUtils.FormatText(name);
            row["Date"] = ReviewUtils.FormatDate(date);
            row["Comments"] = ReviewUtils.FormatText(comment);
            row["Rating"] = ReviewUtils.FormatText(rating);
            output.Rows.Add(row);
            newRows.Add(row);
        }
        logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, count);

        string nextPage = GetNextPageLink(root);
        // output.Rows.Count is the running total across pages, so it is compared with the site's
        // total. For example, with a total of 25 and 10 reviews per page, the scrape stops after
        // the third page. It also stops when there is no next link or when the validator reports
        // already-stored rows in this page.
        if (output.Rows.Count >= reviewCount || string.IsNullOrEmpty(nextPage) || validator.SkipOnMatchFound(newRows))
        {
            return "";
        }
        return nextPage;
    }

    /// <summary>
    /// Returns the href of the pager element that directly follows the one whose class contains
    /// "currentpage". For example, with children [a, span.currentpage, a#3], it returns the href of
    /// a#3. If the current page is the last element, or no element is marked, it returns "".
    /// </summary>
    private static string GetNextPageLink(HtmlNode root)
    {
        var paginationControls = root.SelectNodes("//div[@class='pager']/*");
        if (paginationControls == null)
        {
            return "";
        }
        bool isFound = false;
        foreach (HtmlNode item in paginationControls)
        {
            if (isFound)
            {
                return item.GetAttributeValue("href", "");
            }
            if (item.GetAttributeValue("class", "").Contains("currentpage"))
            {
                isFound = true;
            }
        }
        return "";
    }
}
