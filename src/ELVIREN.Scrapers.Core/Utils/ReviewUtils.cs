using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ELVIREN.Scrapers.Core.Utils;

public static class ReviewUtils
{
    /// <summary>Decodes HTML entities and trims; null gives an empty string.</summary>
    public static string FormatText(this string text) => WebUtility.HtmlDecode(text ?? string.Empty).Trim();

    /// <summary>
    /// Any run of whitespace, newlines included, becomes a single space.
    /// </summary>
    public static string RemoveMultipleSpace(this string text) => Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>A date the text names, as yyyy-MM-dd; text that names no date stays as it is.</summary>
    public static string FormatDate(this string text)
    {
        text = RemoveMultipleSpace(FormatText(text));
        // Invariant culture reads "03/04/2024" as March 4. Any time of day is dropped.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : text;
    }

    /// <summary>The first number in the text, e.g. "Rated 4.0 out of 5" gives "4".</summary>
    public static string FormatRatings(this string text) => FormatRatings(text, @"([\d]+(?:\.\d+)?)");

    /// <summary>The number that the pattern's first group catches.</summary>
    public static string FormatRatings(this string text, string pattern)
    {
        var match = Regex.Match(FormatText(text), pattern);
        if (!match.Success)
        {
            // Text without a number gives "", not "0".
            return string.Empty;
        }
        var value = match.Groups[1].Value;
        // "0.##" drops trailing zeros and rounds past two places: "4.50" gives "4.5", "3.456"
        // gives "3.46".
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("0.##", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>The digits of the first number in the text, e.g. "1,234 reviews" gives "1234".</summary>
    public static string FormatTotalReviews(this string text)
    {
        var match = Regex.Match(FormatText(text), @"\d[\d,.]*");
        // Commas and periods both count as separators and a trailing one is trimmed: "12.345
        // reviews" and "1,234." give "12345" and "1234".
        return match.Success ? Regex.Replace(match.Value.TrimEnd('.', ','), @"[,.]", "") : string.Empty;
    }

    public static int ParseInteger(this string text)
    {
        // Empty, unparsable or out-of-range text gives 0.
        int.TryParse(FormatTotalReviews(text), out var value);
        return value;
    }
}
