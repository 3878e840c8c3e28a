/*
 * Exposes the Kukui review scrapers behind the social-media scraper contract by handing its
 * renderer and logger to a new ZapiScraper or AutomotiveScraper for each call.
 */
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Core.Contract;
using System.Data;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.Kukui;

public class KukuiScraper : ISocialMediaScraper
{
    readonly IWebPageRenderer pageRenderer;
    readonly ILogger<KukuiScraper> logger;

    public KukuiScraper(IWebPageRenderer pageRenderer, ILogger<KukuiScraper> logger)
    {
        this.pageRenderer = pageRenderer;
        this.logger = logger;
    }

    /// <summary>
    /// The plain URL entry point of the contract is refused; callers must pick one of the
    /// source-specific methods below.
    /// </summary>
    public Task<DataTable> GetReviews(string url, IExistingDataValidator validator)
    {
        throw new System.NotSupportedException();
    }

    public async Task<DataTable> GetZapiReviews(Models.KukuiInfo info, IExistingDataValidator validator)
    {
        ZapiScraper scraper = new ZapiScraper(pageRenderer, logger);
        return await scraper.GetReviews(info, validator);
    }

    public async Task<DataTable> GetAutomotiveReviews(string url, IExistingDataValidator validator)
    {
        AutomotiveScraper scraper = new AutomotiveScraper(pageRenderer, logger);
        return await scraper.GetReviews(url, validator);
    }

    /// <summary>
    /// Captures the API client and location identifiers from a page and writes them to configPath,
    /// in the form GetZapiReviews later expects as KukuiInfo.
    /// </summary>
    public async Task GetZapiInfo(string url, string configPath, IExistingDataValidator validator)
    {
        ZapiScraper scraper = new ZapiScraper(pageRenderer, logger);
        await scraper.FetchZapiInfo(url, configPath, validator);
    }
}
