/*
 * Scrapes the reviews for one place. It takes the feature id from the lrd parameter of the given
 * URL, then requests the review dialog page by page through the injected renderer. Each response
 * is trimmed, parsed with HtmlAgilityPack and read with the XPath table into rows of one shared
 * DataTable. The first page also supplies the total review count. Paging follows the next-page
 * token until the token is missing, the validator matches known rows, or the row count reaches the
 * total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Exceptions;
using ELVIREN.Scrapers.Core.Utils;
using System.Text.RegularExpressions;

namespace ELVIREN.Scrapers.Google;

// This scraper uses the Google RPC API thats used by the GMaps 
// to send a request and extract the data we need.

public class GoogleScraper: ISocialMediaScraper
{
    private readonly ILogger logger;
    private readonly IWebPageRenderer pageRenderer;
    /// <summary>
    /// Captures everything after lrd= up to the next comma, so a URL containing lrd=0x1:0x2,3
    /// yields the id 0x1:0x2.
    /// </summary>
    internal static Regex regexLrd = new Regex("lrd=([^,]*)");

    /// <summary>
    /// XPath queries that start with a dot are relative to one review node; the others search the
    /// whole parsed response.
    /// </summary>
    private readonly IDictionary<string, string> _xPath = new Dictionary<string, string>
    {
        {"IndexOf", "lrd"},
        {"breakURL", ":0x" },
        {"IndexOfResponse", "<style>"},

        {"ReviewCount", "//span[contains(@class, 'z5jxId')]"},  //Review count
        {"OverAllRating", "//span[contains(@class, 'Aq14fc')]"}, //Overall Rating

        {"getReviews", "//div[contains(@class, 'gws-localreviews__google-review')]"},
        {"Author", ".//div[contains(@class,\"jxjCjc\")]//a"},
        {"Date", ".//div[contains(@class, 'jxjCjc')]/div[3]/div/div[1]/div[1]/span[2]"},//Review date
        {"StarRating", ".//div[contains(@class, 'jxjCjc')]/div[3]/div/div[1]/div[1]/span"},
        {"Attributes", "aria-label"},
        {"Description", ".//div[contains(@class, 'jxjCjc')]/div[3]/div/div[1]/div[2]/span"},

    };

    public GoogleScraper(IWebPageRenderer pageRenderer, ILogger<GoogleScraper> logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        logger.LogDebug("Scraping google site. URL: {URL}", url);
        var featureId = GetFeatureId(url);
        var output = DataTableUtils.CreateDefaultTable();

        var pageNumber = 0;
        // A value of -1 means the total has not been read yet, so only the first page is queried
        // for it. If parsing fails the total becomes 0, and the loop ends after one page.
        var totalReviews = -1;
        var nextPageToken = string.Empty;

        // A do-while loop makes sure at least one request is sent, with an empty token standing
        // for the first page.
        do
        {
            pageNumber++;
            logger.LogDebug("Fetching page {Current}", pageNumber);
            var htmlDoc = await LoadContent(featureId, nextPageToken);

            if (totalReviews < 0)
                totalReviews = GetTotalReviews(htmlDoc.DocumentNode);

            // Appends this page's rows to output and returns the token for the next page; an empty
            // string ends the loop.
            nextPageToken = ExtractPage(htmlDoc.DocumentNode, output, validator);
            logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, totalReviews);
        } while (!string.IsNullOrEmpty(nextPageToken) && output.Rows.Count < totalReviews);

        return output;
    }

    private string ExtractPage(HtmlNode documentNode, DataTable output, IExistingDataValidator validator)
    {
        var review = documentNode.SelectNodes(_xPath["getReviews"]);
        // A page with no review nodes is treated as the end of the data.
        if (review == null)
        {
            return "";
        }
        // Collects only this page's rows, so the validator judges just the new batch.
        var rows = new List<DataRow>(review.Count);

        foreach (var r in review)
        {
            //Author
            var author = r.SelectSingleNode(_xPath["Author"]).InnerText;
            //Date
            var date = r.SelectSingleNode(_xPath["Date"]).InnerText;

            //Rating
            var rating = r.SelectSingleNode(_xPath["StarRating"]).GetAttributeValue(_xPath["Attributes"], "0");

            //Description
            var description = r.SelectSingleNode(_xPath["Description"]).InnerText;

            // The star rating comes from the aria-label attribute, or "0" when that attribute is
            // absent. All four values pass through the ReviewUtils formatters before they are
            // stored.
            var row = output.NewRow();
            row["Name"] = ReviewUtils.FormatText(author);
            row["Date"] = ReviewUtils.FormatText(date);
            row["Comments"] = ReviewUtils.FormatText(description);
            row["Rating"] = ReviewUtils.FormatRatings(rating);
            output.Rows.Add(row);
            rows.Add(row);
        }

        var nextPageToken = GetNextPageToken(documentNode);
        // Paging also stops when the validator finds a match in this batch, but the matched rows
        // have already been added to output.
        if (string.IsNullOrEmpty(nextPageToken) || validator.SkipOnMatchFound(rows))
        {
            return "";
        }
        return nextPageToken;
    }
    
    private string GetFeatureId(string url)
    {
        var m = regexLrd.Match(url);
        if (!m.Success)
            throw new Exception("Not a valid url: " + url);
        
        return m.Groups[1].Value;
    }

    /// <summary>
    /// The feature id and token are inserted into the query as they are. Results are sorted newest
    /// first, with up to 20 per request.
    /// </summary>
    private async Task<HtmlDocument> LoadContent(string featureId, string nextPageToken = "")
    {
        //url to get the reviews
        var getPostUrl =
            $"https://www.google.co.in/async/reviewDialog?ei=AK-CWoS-H4f4vATi1ZfgDQ&async=feature_id:{featureId},next_page_token:{nextPageToken},review_source:All%20reviews,sort_by:newestFirst,start_index:0,partner_start_index:0,is_owner:false,filter_text:,async_id_prefix:,_pms:s,_fmt:pc,max_num:20";

        var rendered = await pageRenderer.RenderHTML(getPostUrl);
           
        //Have to do this, had many different xpaths for Google review. The XPaths are not similar. 
        var startingIndex = rendered.IndexOf(_xPath["IndexOfResponse"]);
        // A response without the <style> marker is treated as an invalid account, not as an empty
        // page.
        if (startingIndex < 0)
            throw new InvalidAccountException();
        
        // Keeps the text from the first <style> onward and cuts it just before the last </div>.
        var preProcessed = rendered.Substring(startingIndex);
        var cutOff = preProcessed.LastIndexOf("</div>");
        if (cutOff < 0)
            throw new InvalidAccountException();

        var processed = preProcessed.Substring(0, cutOff);
        var doc = new HtmlDocument();
        doc.LoadHtml(processed);
        return doc;
    }

    /// <summary>
    /// Returns null when no div carries the token attribute; callers handle null and empty the same
    /// way through IsNullOrEmpty.
    /// </summary>
    private static string GetNextPageToken(HtmlNode node)
    {
        //div[@Next Page Attribute and Token]
        return node.SelectSingleNode("//div[@data-next-page-token]")?.GetAttributeValue("data-next-page-token", "");
    }

    /// <summary>
    /// Reads the review count and the overall score from the first page only; the score is logged
    /// and not used otherwise.
    /// </summary>
    private int GetTotalReviews(HtmlNode doc)
    {
        var mResNum = doc.SelectSingleNode(_xPath["ReviewCount"]).InnerText;
        var overallScore = doc.SelectSingleNode(_xPath["OverAllRating"]).InnerText;
        var reviewCount = ReviewUtils.FormatTotalReviews(mResNum);

        logger.LogInformation("Overall Rating: {OverallRating}, Total Reviews: {TotalReviews}",
            overallScore, reviewCount);

        int.TryParse(reviewCount, out var totalReviews);
        return totalReviews;
    }
}
