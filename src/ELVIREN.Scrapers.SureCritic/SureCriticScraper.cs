using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;

namespace ELVIREN.Scrapers.SureCritic;

// Follows the schema.org microdata that SureCritic's business review pages (surecritic.com/reviews/<business>?page=N, asked with X-Requested-With: XMLHttpRequest) publish for their reviews (ReviewPageScraper reads it).
public class SureCriticScraper : ReviewPageScraper, ISocialMediaScraper
{
    /// <summary>
    /// Adds nothing to ReviewPageScraper; the typed logger only sets the log category.
    /// </summary>
    public SureCriticScraper(IWebPageRenderer pageRenderer, ILogger<SureCriticScraper> logger) : base(pageRenderer, logger)
    {
    }
}
