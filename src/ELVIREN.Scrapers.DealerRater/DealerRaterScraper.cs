using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Utils;
using System.Data;
using System.Text.RegularExpressions;

namespace ELVIREN.Scrapers.DealerRater;

// Follows the markup of DealerRater's dealer review pages (dealerrater.com/dealer/<name>-review-<id>/page<N>/):
// each review a div.review-entry with its date in div.review-date, its stars as a "rating-50" class,
// its title in h3, its text in p.review-content and its author in span.notranslate ("- name");
// the total in the page's schema.org reviewCount; the next page behind a[rel=next].
public class DealerRaterScraper : ReviewPageScraper, ISocialMediaScraper
{
    public DealerRaterScraper(IWebPageRenderer pageRenderer, ILogger<DealerRaterScraper> logger) : base(pageRenderer, logger)
    {
    }

    protected override string ExtractPage(HtmlNode root, DataTable output, IExistingDataValidator validator)
    {
        var reviews = root.SelectNodes("//div[contains(@class, 'review-entry')]");
        if (reviews == null)
        {
            logger.LogDebug("No reviews found");
            return "";
        }

        // Only the content attribute is read. Without it the total is 0 and NextPage skips the
        // total check.
        var total = ReviewUtils.ParseInteger(root.SelectSingleNode("//*[@itemprop='reviewCount']")?.GetAttributeValue("content", "") ?? "");
        var newRows = new List<DataRow>(reviews.Count);
        foreach (var review in reviews)
        {
            // The date is taken from the first child div of review-date.
            var date = review.SelectSingleNode(".//div[contains(@class, 'review-date')]/div[1]")?.InnerText;
            var stars = review.SelectSingleNode(".//div[contains(@class, 'rating-static')]")?.GetAttributeValue("class", "") ?? "";
            var title = review.SelectSingleNode(".//h3")?.InnerText.FormatText();
            var text = review.SelectSingleNode(".//p[contains(@class, 'review-content')]")?.InnerText.FormatText();
            // Removes the leading "- " before the author's name.
            var name = review.SelectSingleNode(".//span[contains(@class, 'notranslate')]")?.InnerText.FormatText().TrimStart('-', ' ');

            var row = output.NewRow();
            row["Name"] = name.FormatText();
            row["Date"] = date.FormatDate();
            // The title and text are joined with " | ". Without a title, only the text is stored.
            row["Comments"] = string.IsNullOrEmpty(title) ? text.FormatText() : $"{title} | {text}".RemoveMultipleSpace();
            // Class "rating-45" gives "4.5" and "rating-50" gives "5". A review without a rating
            // class gets "".
            row["Rating"] = ReviewUtils.FormatRatings(Regex.Replace(Regex.Match(stars, @"rating-\d\d").Value, @"rating-(\d)(\d)", "$1.$2"));
            output.Rows.Add(row);
            newRows.Add(row);
        }
        return NextPage(root, output, newRows, total, validator);
    }
}
