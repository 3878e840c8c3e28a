/*
 * Scrapes reviews from Carwise pages into a DataTable, one row per review. GetReviews rebuilds the
 * start URL on the Carwise host, then loops: the renderer returns a page's HTML, and ExtractPage
 * parses it with HtmlAgilityPack, appends rows to the shared table and returns the next page link,
 * or an empty string to stop. ExtractComments and ExtractRating flatten each review's per-category
 * breakdown into the Comments column. The validator sees each page's new rows once.
 */
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace ELVIREN.Scrapers.Carwise;

public class CarwiseScraper : ISocialMediaScraper
{
    readonly IWebPageRenderer pageRenderer;
    readonly ILogger logger;

    public CarwiseScraper(IWebPageRenderer pageRenderer, ILogger<CarwiseScraper> logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        DataTable output = DataTableUtils.CreateDefaultTable();
        
        string targetUrl = FormatURL(url);
        // The loop ends only when ExtractPage returns an empty string. Hrefs starting with "/" get
        // the host prefixed, and any other value is requested as it is.
        while (true)
        {
            string renderedHTML = await pageRenderer.RenderHTML(targetUrl);
            targetUrl = ExtractPage(renderedHTML, output, validator);
            if (string.IsNullOrEmpty(targetUrl))
            {
                break;
            }
            if (targetUrl.StartsWith("/"))
            {
                targetUrl = "https://www.carwise.com" + targetUrl;
            }
        }
        return output;
    }

    string ExtractPage(string html, DataTable output, IExistingDataValidator validator)
    {
        HtmlAgilityPack.HtmlDocument doc = new();
        doc.LoadHtml(html);
        HtmlAgilityPack.HtmlNode page = doc.DocumentNode;

        // If the review count text is missing, the page counts as having no reviews, and scraping
        // stops before any row is added.
        string totalRecords = page.SelectSingleNode("//span[@id='review-count']/span[@class='text']")?.InnerText ?? "";
        if (string.IsNullOrEmpty(totalRecords))
        {
            logger.LogDebug("No reviews found");
            return "";
        }

        HtmlAgilityPack.HtmlNodeCollection reviews = page.SelectNodes("//div[@itemprop='review']");
        if (reviews == null)
        {
            return "";
        }

        // Only this page's rows go here, so the validator judges just the current page, while
        // output keeps growing across pages.
        List<DataRow> newRows = new(reviews.Count);
        foreach (HtmlAgilityPack.HtmlNode review in reviews)
        {
            string date = review.SelectSingleNode(".//meta[@itemprop='datePublished']").GetAttributeValue("content", "");
            string name = review.SelectSingleNode(".//div[@itemprop='author']//span[@itemprop='name']").InnerText;
            // A review without a rating value gets "0" rather than an empty cell.
            string rating = review.SelectSingleNode(".//div[@itemprop='reviewRating']//meta[@itemprop='ratingValue']")?.GetAttributeValue("content", "0") ?? "0";
            string comments = ExtractComments(review);

            DataRow row = output.NewRow();
            row["Name"] = name.FormatText();
            row["Rating"] = rating.FormatText();
            row["Comments"] = comments.FormatText();
            row["Date"] = date.FormatDate();
            output.Rows.Add(row);
            newRows.Add(row);
        }
        logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, totalRecords);

        string next = page.SelectSingleNode("//*[contains(@class, 'pagination')]//a[@title='next']")?.GetAttributeValue("href", "") ?? "";
        // Scraping stops once the rows gathered from all pages reach the parsed total, when there
        // is no next link, or when the validator asks to skip. In each case this page's rows stay
        // in output.
        if (output.Rows.Count >= ReviewUtils.ParseInteger(totalRecords) ||
            string.IsNullOrEmpty(next) || 
            validator.SkipOnMatchFound(newRows))
        {
            return ""; //break
        }
        return next;
    }

    static string ExtractComments(HtmlAgilityPack.HtmlNode root)
    {
        HtmlAgilityPack.HtmlNodeCollection breakdown = root.SelectNodes(".//div[@itemprop='reviewBody']");
        if (breakdown == null)
        {
            return string.Empty;
        }

        // Each breakdown block becomes one line in the form "rating | title", plus " | comment"
        // when a comment paragraph exists. Lines are joined by newlines.
        StringBuilder builder = new();
        bool first = true;
        foreach (HtmlAgilityPack.HtmlNode n in breakdown)
        {
            if (!first)
            {
                builder.AppendLine();
            }
            string title = n.SelectSingleNode(".//*[contains(@class, 'header')]").InnerText;
            string rating = ExtractRating(n.SelectSingleNode(".//*[contains(@class, 'metric-rating-val')]").GetAttributeValue("class", ""));
            builder.AppendFormat("{0} | {1}", rating, title);

            HtmlAgilityPack.HtmlNode comment = n.SelectSingleNode(".//p[@class='comment']");
            if (comment != null)
            {
                string s = comment.InnerText.Trim();
                builder.AppendFormat(" | {0}", s);
            }
            first = false;
        }
        return builder.ToString();
    }

    /// <summary>
    /// For example, a class containing "profile-rating-breakdown-4_5" gives "4.5". With no match,
    /// the group value is an empty string.
    /// </summary>
    static string ExtractRating(string input)
    {
        Regex regex = new("profile-rating-breakdown-([\\d_]+)");
        return regex.Match(input).Groups[1].Value.Replace("_", ".");
    }

    /// <summary>
    /// Only the path is kept, so the query and fragment are dropped. The Uri constructor throws on
    /// a relative URL.
    /// </summary>
    string FormatURL(string url)
    {
        Uri uri = new(url);
        return "https://www.carwise.com" + uri.AbsolutePath;
    }
}
