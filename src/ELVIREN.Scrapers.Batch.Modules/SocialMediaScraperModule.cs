using System.Data;
using ELVIREN.Scrapers.Batch.Service;
using ELVIREN.Scrapers.Core.Contract;

namespace ELVIREN.Scrapers.Batch.Modules;

public class SocialMediaScraperModule : ISMModule
{
    private readonly SocialMediaScraperService _service;

    // Constructor for the SocialMedia Scraper Module
    public SocialMediaScraperModule(SocialMediaScraperService service)
    {
        _service = service;
    }

    // Run method to execute the scraping and processing logic
    public async Task Run(DataRow drCustomer, string extra)
    {
        // Reads the account from "AccountId", whereas the OnlineSMS module reads "CustomerID".
        string accountId = drCustomer["AccountId"].ToString()!;
        // The same validator instance goes to both fetch and export; with ALL, fetch runs first.
        var validator = _service.GetExistingDataValidator(accountId);

        // Fetch social media reviews if specified
        if (string.Equals(extra, "ALL") || string.Equals(extra, "FETCH"))
            await _service.FetchReviews(drCustomer, validator);

        // Process fetched reviews if specified
        if (string.Equals(extra, "ALL") || string.Equals(extra, "EXPRT"))
            _service.ProcessReviews(drCustomer, validator);
    }
}
