using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;

namespace ELVIREN.Scrapers.RepairPAL;

// Follows the schema.org microdata that RepairPAL's shop review pages (repairpal.com/<shop>?page=N) publish for their reviews (ReviewPageScraper reads it).
public class RepairPALScraper : ReviewPageScraper, ISocialMediaScraper
{
    /// <summary>
    /// Adds nothing to ReviewPageScraper; the typed logger only sets the log category.
    /// </summary>
    public RepairPALScraper(IWebPageRenderer pageRenderer, ILogger<RepairPALScraper> logger) : base(pageRenderer, logger)
    {
    }
}
