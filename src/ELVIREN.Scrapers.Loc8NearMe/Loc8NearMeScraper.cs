using HtmlAgilityPack;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;

using System.Data;
using System.Text.RegularExpressions;

namespace ELVIREN.Scrapers.Loc8NearMe;

/// <summary>
/// Reads the first reviews from the HTML page. Later reviews come from the site's moreComments
/// endpoint, offset by the rows held so far.
/// </summary>
public class Loc8NearMeScraper : ISocialMediaScraper
{
    IWebPageRenderer _pageRenderer;

    ILogger<Loc8NearMeScraper> _logger;

    // constructor
    public Loc8NearMeScraper(IWebPageRenderer pageRenderer, ILogger<Loc8NearMeScraper> logger)
    {
        _pageRenderer = pageRenderer;
        _logger = logger;
    }

    // public functions
    public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        var output = DataTableUtils.CreateDefaultTable();

        int pageNumber = 0;

        // fetch first page
        _logger.LogDebug("Fetching page {Current}", ++pageNumber);

        // fill table with first page
        var shouldContinue = ExtractPage((await this.GetFirstPage(url)).DocumentNode, output, validator);

        // print count of reviews scraped
        _logger.LogDebug("{Current} scraped", output.Rows.Count);

        // get businessId from the url
        var businessId = GetBusinessId(url);

        // The offset is output.Rows.Count, so 10 rows from the page ask for reviews from offset
        // 10, then 10 plus the next batch.
        while (shouldContinue)
        {
            _logger.LogDebug("Fetching page {Current}", ++pageNumber);

            // get data as json from its api
            var array = await this.GetJsonData(businessId, output.Rows.Count);

            // if array is null, it means there are no more reviews
            if (array == null)
                break;

            // fill table with current page data
            shouldContinue = ExtractPage(array, output, validator);

            // print count of reviews scraped
            _logger.LogDebug("{Current} scraped", output.Rows.Count);
        }

        // return the final datatable
        return output;
    }

    // private helpers
    async Task<HtmlDocument> GetFirstPage(string url)
    {
        var html = await _pageRenderer.RenderHTML(url);

        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        return doc;
    }

    /// <summary>
    /// The renderer gets the method and JSON body {id, offset} through the ELVIREN_Method and
    /// ELVIREN_Body headers.
    /// </summary>
    async Task<JArray?> GetJsonData(string businessId, int offset)
    {
        // its important to use a dictionary instead of an anonymous object for some sites
        var header = new Dictionary<string, string> 
        {
            { "ELVIREN_Method", "POST" }, 
            { "ELVIREN_Body", JsonConvert.SerializeObject(new { id = businessId, offset = offset }) }
        };

        _pageRenderer.SetRequestHeaders(header);
        var html = await _pageRenderer.RenderHTML("https://www.loc8nearme.com/request_controller.php?q=moreComments");

        // An empty response gives null, which ends paging in GetReviews.
        if (string.IsNullOrEmpty(html))
            return null;

        // The response must be a JSON array; the cast throws on an object or other JSON.
        var array = (JArray)JsonConvert.DeserializeObject(html);

        return array != null ? array : null;
    }

    /// <summary>
    /// The id is the digits just before /comments, e.g. "loc8nearme.com/a/b/123/comments" gives
    /// "123". A URL without that shape throws.
    /// </summary>
    static string GetBusinessId(string url)
    {
        var regex = new Regex(@"loc8nearme.com/.*/([\d]+)/comments");
        var match = regex.Match(url);

        if (!match.Success)
            throw new Exception("The given url is not valid loc8nearme url: " + url);

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Returns false, ending paging, once the validator finds rows already stored. An empty array
    /// still goes to the validator as an empty list.
    /// </summary>
    static bool ExtractPage(JArray array, DataTable output, IExistingDataValidator validator)
    {
        // create list
        var list = new List<DataRow>(array.Count);

        // populate review table
        foreach (var node in array)
        {
            // get node properties
            var name = node.SelectToken("author").Value<string>();
            var date = node.SelectToken("date").Value<string>();
            var comment = node.SelectToken("text").Value<string>();
            var rating = node.SelectToken("rating").Value<string>();
            var ratingTxt = "";

            // Ratings come as percentages in steps of 20% per star: "60%" gives "3". Any other
            // value becomes "NA".
            switch (rating)
            {
                case "0": ratingTxt = "0"; break;
                case "20%": ratingTxt = "1"; break;
                case "40%": ratingTxt = "2"; break;
                case "60%": ratingTxt = "3"; break;
                case "80%": ratingTxt = "4"; break;
                case "100%": ratingTxt = "5"; break;
                default: ratingTxt = "NA"; break;
            }

            var row = output.NewRow();
            row["Name"] = name.FormatText();
            row["Date"] = date.FormatDate();
            row["Comments"] = comment.FormatText();
            row["Rating"] = ratingTxt;

            output.Rows.Add(row);
            list.Add(row);
        }

        // return whether if we should continue scraping
        return !validator.SkipOnMatchFound(list);
    }

    /// <summary>
    /// First-page parse. With no review list it returns false, so no API pages are fetched.
    /// </summary>
    static bool ExtractPage(HtmlNode root, DataTable output, IExistingDataValidator validator)
    {
        // select all review nodes
        var reviewNodes = root.SelectNodes("//div[contains(@class, 'recomend')]//ul[contains(@class, 'popular-list')]/li");
        if (reviewNodes == null)
            return false;

        // create list
        var list = new List<DataRow>(reviewNodes.Count);

        // populate review table
        foreach (var node in reviewNodes)
        {
            // get node properties
            var ratingNodes = node.SelectNodes(".//span[contains(@class, 'checked')]");
            // The text reads as date, "by", poster, and is split only at the first "by". Without
            // "by", the poster is null.
            var dateAndPosterParts = node.SelectSingleNode(".//span[@class='pb_loc']/i").GetDirectInnerText().Split("by", 2);
            var date = dateAndPosterParts.ElementAtOrDefault(0);
            var poster = dateAndPosterParts.ElementAtOrDefault(1);
            var comment = node.SelectSingleNode("./div[2]").GetDirectInnerText();

            // add data to the row
            var row = output.NewRow();
            row["Name"] = poster.FormatText();
            row["Date"] = date.FormatDate();
            row["Comments"] = comment.FormatText();
            // Stars are counted as spans whose class contains "checked"; with none found the
            // rating is "0".
            row["Rating"] = (ratingNodes?.Count ?? 0).ToString();

            // add row to the table
            output.Rows.Add(row);

            // add row to the list
            list.Add(row);
        }

        // return if we should continue scraping
        return !validator.SkipOnMatchFound(list);
    }
}
