/*
 * Scrapes Yelp reviews for one business into a DataTable with Name, City, State, Date, Comments
 * and Rating columns. GetReviews rewrites the URL to a newest-first listing and then loops over
 * pages. ExtractTotalReviews reads the header review count from the first page only, and
 * ExtractPage appends each page's rows to the shared table and returns the next page link. The
 * loop ends when no link comes back or the row count reaches the header total, and the validator
 * can end it early.
 */
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using System.Data;
using HtmlAgilityPack;

namespace ELVIREN.Scrapers.Yelp
{
    public class YelpScraper : ISocialMediaScraper
    {
        private readonly ILogger logger;
        private readonly IWebPageRenderer pageRenderer;

        public YelpScraper(IWebPageRenderer pageRenderer, ILogger<YelpScraper> logger)
        {
            this.logger = logger;
            this.pageRenderer = pageRenderer;
        }

        public async Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
        {
            // Column names here must match the keys ExtractPage writes into each row.
            var data = DataTableUtils.CreateTable("Name", "City", "State", "Date", "Comments", "Rating");
            var pagenum = 0;
            var pageUrl = GetFormattedURL(url);
            // -1 marks the total as not yet read, so it is parsed once, from the first page.
            var totalReviews = -1;

            while (true)
            {
                logger.LogDebug("Fetching page {Current}", ++pagenum);
                // The same XPath that ExtractPage uses to find review items is passed to the
                // renderer.
                var html = await pageRenderer.RenderHTML(pageUrl, "//ul/li[contains(@class,'y-css-1sqelp2')]/div[contains(@class, 'y-css-mhg9c5')]");

                HtmlDocument htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(html);

                if (totalReviews < 0)
                {
                    totalReviews = ExtractTotalReviews(htmlDoc.DocumentNode);
                }

                pageUrl = ExtractPage(htmlDoc.DocumentNode, data, validator);
                logger.LogDebug("{Current}/{Total} scraped", data.Rows.Count, totalReviews);

                // If the header total failed to parse it stays 0, so the first page's rows already
                // reach it and paging stops after one page.
                if (string.IsNullOrEmpty(pageUrl) || data.Rows.Count >= totalReviews)
                {
                    break;
                }

                // A site-relative link such as /biz/x?start=10 is joined to the scheme and host of
                // the caller's url, not of the rewritten one.
                if (pageUrl.StartsWith("/"))
                {
                    var uri = new Uri(url);
                    pageUrl = uri.GetLeftPart(UriPartial.Authority) + pageUrl;
                }
            }

            return data;
        }

        private string ExtractPage(HtmlNode root, DataTable table, IExistingDataValidator validator)
        {
            var reviews = root.SelectNodes("//ul/li[contains(@class,'y-css-1sqelp2')]/div[contains(@class, 'y-css-mhg9c5')]");
            if (reviews == null)
            {
                return "";
            }
            // Holds only this page's rows so the validator is checked against the new ones alone.
            var newData = new List<DataRow>(reviews.Count);

            foreach (var review in reviews)
            {
                string ratings = review.SelectSingleNode(".//div[contains(@class,'y-css-dnttlc')]").GetAttributeValue("aria-label", "");
                string name = review.SelectSingleNode(".//a[@class='y-css-1x1e1r2']").GetDirectInnerText();
                // Location is split on commas: "Austin, TX" gives city "Austin" and state " TX",
                // trimmed below; with no location span both end up empty.
                string[] location = (review.SelectSingleNode(".//span[contains(@class, 'y-css-1wfz87z')]")?.GetDirectInnerText() ?? "").Split(',');
                string city = location.ElementAtOrDefault(0);
                string state = location.ElementAtOrDefault(1) ?? "";
                string date = review.SelectSingleNode(".//span[contains(@class, 'y-css-1d8mpv1')]").GetDirectInnerText();
                string content = review.SelectSingleNode(".//div[contains(@class, 'y-css-1pnalxe')]/p/span[contains(@class, 'raw__09f24__T4Ezm')]").GetDirectInnerText();

                DataRow row = table.NewRow();
                row["Name"] = ReviewUtils.FormatText(name);
                row["Date"] = ReviewUtils.FormatDate(date);
                row["Comments"] = ReviewUtils.FormatText(content.Trim('"'));
                row["City"] = ReviewUtils.FormatText(city.Trim());
                row["State"] = ReviewUtils.FormatText(state.Trim());
                row["Rating"] = ReviewUtils.FormatRatings(ratings, @"([\d\.]+) star rating");
                // Rows go into the table before the validator runs, so a page that matches
                // existing data still stays in the result.
                table.Rows.Add(row);

                newData.Add(row);
            }

            var navigation = root.SelectNodes("//div[contains(@class, 'pagination')]//a[contains(@class, 'next-link')]");
            if (navigation == null || navigation.Count == 0)
            {
                return "";
            }

            // DeEntitize turns encoded entities such as &amp; in the href back into plain
            // characters before the link is requested.
            var nextPageURL = HtmlEntity.DeEntitize(navigation[0].GetAttributeValue("href", ""));
            if (string.IsNullOrEmpty(nextPageURL) || validator.SkipOnMatchFound(newData))
            {
                return "";
            }

            return nextPageURL;
        }

        private int ExtractTotalReviews(HtmlNode node)
        {
            var overallRating = node.SelectSingleNode("//div[@data-testid='BizHeaderReviewCount']/span[contains(@class, 'y-css-19xonnr')]").GetDirectInnerText();
            var totalReviewsText = node.SelectSingleNode("//div[@data-testid='BizHeaderReviewCount']/span[contains(@class, 'y-css-1sxue3w')]/a").GetDirectInnerText();
            // Text that does not parse leaves totalReviews at 0, which GetReviews treats as
            // reached after the first page.
            int.TryParse(ReviewUtils.FormatTotalReviews(totalReviewsText), out int totalReviews);

            logger.LogInformation("Overall Rating: {OverallRating}, Total Reviews: {TotalReviews}", overallRating, totalReviewsText);
            return totalReviews;
        }

        private static string GetFormattedURL(string originalURL)
        {
            var uri = new Uri(originalURL);
            var formattedURL = $"https://www.yelp.com{uri.AbsolutePath}?sort_by=date_desc";
            return formattedURL;
        }
    }
}
