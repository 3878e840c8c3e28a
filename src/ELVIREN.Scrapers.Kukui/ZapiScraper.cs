/*
 * Reads reviews from the Kukui JSON API page by page, and separately discovers a client's API
 * identifiers from a website. GetReviews builds each page URL, fetches the JSON with the client
 * header set, and lets ExtractPage fill the shared table and choose the next page number.
 * FetchZapiInfo waits for a request to the reviews endpoint and saves its client and location
 * identifiers.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using ELVIREN.Scrapers.Kukui.Models;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace ELVIREN.Scrapers.Kukui;

public class ZapiScraper
{
    readonly IWebPageRenderer pageRenderer;
    readonly ILogger logger;
    /// <summary>
    /// Matches the reviews endpoint URL; FetchZapiInfo uses it to pick out the response it waits
    /// for.
    /// </summary>
    readonly Regex regex = new Regex(@"https://zapi.kukui.com/api/v1/clients/(.*)/reviews\?");

    public ZapiScraper(IWebPageRenderer pageRenderer, ILogger logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    public async Task<DataTable> GetReviews(KukuiInfo info, IExistingDataValidator validator)
    {
        DataTable output = DataTableUtils.CreateDefaultTable();
        string url = GetFormattedLink(info.ClientId, info.LocationId, "1");
        while (true)
        {
            string json = await GetJson(url, info.ClientId);
            string nextPage = ExtractPage(json, output, validator);
            if (string.IsNullOrEmpty(nextPage))
            {
                break;
            }
            url = GetFormattedLink(info.ClientId, info.LocationId, nextPage);
        }
        return output;
    }

    private async Task<string> GetJson(string link, string clientId)
    {
        var headers = new Dictionary<string, string>()
        {
            { "zw-client", clientId },
        };
        // The header is set on the shared renderer before every request, so it also stays in
        // effect for whatever that renderer loads next.
        pageRenderer.SetRequestHeaders(headers);
        return await pageRenderer.RenderHTML(link);
    }

    private string GetFormattedLink(string clientId, string locationId, string pageNumber)
    {
        // Pages hold up to 100 reviews, so the number of requests is about totalRows divided by
        // 100.
        return $"https://zapi.kukui.com/api/v1/clients/{clientId}/reviews?pageNumber={pageNumber}&pageSize=100&locationId={locationId}";
    }

    private string ExtractPage(string json, DataTable output, IExistingDataValidator validator)
    {
        JObject obj = JsonConvert.DeserializeObject<JObject>(json);

        if (obj == null)
        {
            return "";
        }

        // If pagination fields are missing, both default to 0, so the count check below stops the
        // scrape after this page.
        int pageNumber = obj.SelectToken("pagination.pageNumber")?.ToObject<int>() ?? 0;
        int count = obj.SelectToken("pagination.totalRows")?.ToObject<int>() ?? 0;
        var reviews = obj.SelectToken("reviews");
        if (reviews == null)
        {
            return "";
        }

        List<DataRow> newRows = new List<DataRow>();
        foreach (var item in reviews.Children())
        {
            var comment = item.SelectToken("content")?.ToString() ?? string.Empty;
            var firstName = item.SelectToken("firstName")?.ToString() ?? string.Empty;
            var lastName = item.SelectToken("lastName")?.ToString() ?? string.Empty;
            var date = item.SelectToken("publishedDate")?.ToString() ?? string.Empty;
            var rating = item.SelectToken("rating")?.ToString() ?? string.Empty;

            var row = output.NewRow();
            row["Name"] = ReviewUtils.FormatText($"{firstName} {lastName}");
            row["Date"] = ReviewUtils.FormatDate(date);
            row["Comments"] = ReviewUtils.FormatText(comment);
            row["Rating"] = ReviewUtils.FormatText(rating);
            output.Rows.Add(row);
            newRows.Add(row);
        }
        logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, count);

        // Stops once the running row total reaches totalRows, or when the validator finds rows
        // already stored. For example, with totalRows 250, page 1 gives 100 rows and returns "2",
        // page 2 gives 200 rows and returns "3", and page 3 reaches 250 and stops.
        if (output.Rows.Count >= count || validator.SkipOnMatchFound(newRows))
        {
            return "";
        }

        return (pageNumber + 1).ToString();
    }

    public async Task FetchZapiInfo(string url, string configPath, IExistingDataValidator validator)
    {
        logger.LogDebug("Navigating to {URL}", url);
        // Waits until a response whose URL matches the reviews endpoint regex appears while
        // loading the page.
        IWebPageResponse response = await pageRenderer.GetResponse(url, res => regex.Match(res.Url).Success);
        // The whole URL is parsed, so the text before '?' merges into the first key; locationId is
        // found only when it is not the first parameter.
        NameValueCollection querystring = HttpUtility.ParseQueryString(response.Url);
        var info = new KukuiInfo()
        {
            ClientId = Regex.Match(response.Url, @"/clients/(.*?)/reviews").Groups[1].Value,
            LocationId = querystring["locationId"]
        };
        File.WriteAllText(configPath, JsonConvert.SerializeObject(info));
    }
}
