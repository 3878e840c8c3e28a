/*
 * Scrapes a review site's paged dealer reviews into a DataTable. GetReviews renders each page
 * through IWebPageRenderer and parses it with HtmlAgilityPack. It reads the expected review count
 * once, from the first page's JSON-LD, using GetJObject, IsCorrectToken and ExtractTotalReviews.
 * ExtractPage then appends that page's rows and returns the next page link. Paging stops when
 * there is no link, when the validator finds a match, or when the row count reaches the total. A
 * render failure saves resume state through StoreSession before the exception is rethrown.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using HtmlAgilityPack;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ELVIREN.Scrapers.Carfax.Responses;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;

using System.Data;
using System.Net.Http;

namespace ELVIREN.Scrapers.Carfax
{
    /// <summary>
    /// Holds no per-call state, so each GetReviews call builds its own table and counters.
    /// </summary>
    public class CarfaxScraper : ISocialMediaScraper
    {
        private IWebPageRenderer _renderer;
        private readonly ILogger<CarfaxScraper> _logger;

        public CarfaxScraper(IWebPageRenderer pageRenderer, ILogger<CarfaxScraper> logger)
        {
            _renderer = pageRenderer;
            _logger = logger;
        }

        /// <summary>
        /// url is both the first page fetched and the base for resolving relative next-page links.
        /// </summary>
        public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
        {
            var output = DataTableUtils.CreateDefaultTable();

            int pageNumber = 0;
            // -1 marks the total as not yet read, so it is taken from the first fetched page only.
            int totalReviews = -1;
            var nextPageURL = url;

            //check if session exists
            var session = RestoreSession(url);
            // A stored session resumes at its saved next page, page counter and rows;
            // RestoreSession as shown returns null, so scraping starts at url.
            if (session != null)
            {
                nextPageURL = (string)session["NextPageURL"];
                pageNumber = (int)session["PageNumber"];
                output = (DataTable)session["Data"];
            }

            while (true)
            {
                // Incremented before fetching, so a stored PageNumber names the page whose render
                // failed.
                ++pageNumber;
                _logger.LogDebug("Fetching page {Current}", pageNumber);

                string rp;
                try
                {
                    rp = await _renderer.RenderHTML(nextPageURL);
                }
                catch (Exception e)
                {
                    // Keep track of what you need to resume
                    var t = new System.Collections.Hashtable
                    {
                        { "URL", url },
                        { "NextPageURL", nextPageURL },
                        { "PageNumber", pageNumber },
                        { "Exception", e.Message}
                    };
                    StoreSession(url, t);

                    // The session is saved first so the caller still receives the original
                    // exception afterwards.
                    throw;
                }

                var doc = new HtmlDocument();
                doc.LoadHtml(rp);

                if (totalReviews < 0)
                {
                    totalReviews = ExtractTotalReviews(doc.DocumentNode);
                }

                nextPageURL = ExtractPage(doc.DocumentNode, output, validator);

                _logger.LogDebug("{Current}/{Total} scraped", output.Rows.Count, totalReviews);

                // ExtractTotalReviews yields 0 when no count is found, which makes this check pass
                // after the first page. Example: reviewCount 25 and ten cards per page give 10,
                // 20, then 30 rows, so the loop ends after page three.
                if (string.IsNullOrEmpty(nextPageURL) ||
                    output.Rows.Count >= totalReviews)
                {
                    break;
                }

                //relative path
                if (nextPageURL.StartsWith('/'))
                {
                    Uri url2 = new Uri(url);
                    nextPageURL = url2.GetLeftPart(UriPartial.Authority) + nextPageURL;
                }
            }

            return output;
        }

        //You can store a session so it can be retrieved later in the event of a failure happening
        private System.Collections.Hashtable? RestoreSession(string url)
        {
            return null;
        }
        //Called when an error has happened so it can be retried later
        private void StoreSession(string url, System.Collections.Hashtable table)
        {
        }

        /// <summary>
        /// Appends one row per review card to output, then returns the next-page href. It returns
        /// an empty string when there are no cards, no next link, an empty href, or a validator
        /// match among this page's rows.
        /// </summary>
        private static string ExtractPage(HtmlNode node, DataTable output, IExistingDataValidator validator)
        {
            var nodes = node.SelectNodes("//section[@class='review-item_card__pvmIS']");
            // SelectNodes yields null rather than an empty collection when nothing matches.
            if (nodes == null)
            {
                return "";
            }

            List<DataRow> newRows = new(nodes.Count);

            foreach (var r in nodes)
            {
                var rating = r.SelectSingleNode(".//div[@class='review-item_cardRow__OV2vE']/div[1]").GetAttributeValue("aria-label", "");
                var username = r.SelectSingleNode(".//span[@class='review-item_user__Eo3Vz']").GetDirectInnerText();
                // The date is the second inner span of the first matching div/span, with every 'on
                // ' removed before FormatDate parses it.
                var date = r.SelectNodes(".//div/span/span[2]")[0].GetDirectInnerText().Replace("on ", "");
                // Only the message is read with ?., so a card may lack it.
                var comments = r.SelectSingleNode(".//span[@class='review-item_message__EtvKw']")?.GetDirectInnerText();

                var row = output.NewRow();
                row["Name"] = ReviewUtils.FormatText(username);
                row["Date"] = ReviewUtils.FormatDate(date);
                row["Comments"] = ReviewUtils.RemoveMultipleSpace(ReviewUtils.FormatText(comments));
                // The pattern captures the number from an aria-label such as 'Star rating: 4.5 out
                // of 5'.
                row["Rating"] = ReviewUtils.FormatRatings(rating, "Star rating: ([\\d\\.]+) out of [\\d\\.]+");

                output.Rows.Add(row);
                // newRows holds only this page's rows, so the validator judges just the fresh
                // reviews.
                newRows.Add(row);
            }

            //Fetching next page URL
            var nextPageNodes = node.SelectNodes("//nav[contains(@class, 'pagination')]//a[@aria-label='Go to next page']");
            if (nextPageNodes == null || nextPageNodes.Count == 0)
            {
                return "";
            }

            var nextPageURL = nextPageNodes[0].GetAttributeValue("href", "");
            // Rows are already in output when the validator stops paging, so matched reviews are
            // kept.
            if (string.IsNullOrEmpty(nextPageURL) || validator.SkipOnMatchFound(newRows))
            {
                return "";
            }

            return nextPageURL;
        }

        /// <summary>
        /// Reads aggregateRating.reviewCount from the business JSON-LD and returns 0 when the block
        /// or field is absent; ratingValue is only logged.
        /// </summary>
        private int ExtractTotalReviews(HtmlNode node)
        {
            var company = GetJObject(node);

            var ratingValue = company?.SelectToken("aggregateRating.ratingValue")?.Value<string>();
            var totalReviews = company?.SelectToken("aggregateRating.reviewCount")?.Value<int>() ?? 0;

            _logger.LogInformation("Overall Rating: {OverallRating}, Total Reviews: {TotalReviews}", ratingValue, totalReviews);

            return totalReviews;
        }

        private static JToken? GetJObject(HtmlNode node)
        {
            // Scripts are tested in document order, and the first AutomotiveBusiness entry wins.
            var nodes = node.SelectNodes("//script[@type=\"application/ld+json\"]");
            if (nodes == null)
            {
                return null;
            }
            foreach (var n in nodes)
            {
                var data = n.InnerHtml;

                // The text must start and end with the bracket exactly; a script with surrounding
                // whitespace matches neither branch and is skipped.
                if (data.StartsWith('[') && data.EndsWith(']'))
                {
                    var result = (JArray)JsonConvert.DeserializeObject(data);
                    foreach (var r in result)
                    {
                        // r is a JToken, so this calls the JToken overload, which reads @type by
                        // indexer.
                        if (IsCorrectToken(r))
                        {
                            return r;
                        }
                    }
                }
                else if (data.StartsWith('{') && data.EndsWith('}'))
                {
                    var result = (JObject)JsonConvert.DeserializeObject(data);
                    // Resolves to the JObject overload, which uses TryGetValue.
                    if (IsCorrectToken(result))
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        private static bool IsCorrectToken(JToken? token)
        {
            var type = token["@type"];
            if (type == null)
            {
                return false;
            }

            // Matches only by exact, case-sensitive comparison of the @type text.
            if (string.Equals("AutomotiveBusiness", type.ToString()))
            {
                return true;
            }
            return false;
        }

        private static bool IsCorrectToken(JObject token)
        {
            if (token.TryGetValue("@type", out var type) &&
                string.Equals("AutomotiveBusiness", type.ToString()))
            {
                return true;
            }

            return false;
        }
    }
}
