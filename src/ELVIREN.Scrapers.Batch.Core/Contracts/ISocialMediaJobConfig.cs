/*
 * Settings for a social media batch job. The first four are read-only, while the scraper key,
 * scraper name, table name and compare keys are nullable and settable after creation.
 */
namespace ELVIREN.Scrapers.Batch.Core.Contracts
{
    public interface ISocialMediaJobConfig
    {
        bool Shuffle { get; }
        int BatchSize { get; }
        string CustomerList { get; }
        int LookbackDays { get; }
        string? ScraperKey { get; set; }
        string? ScraperName { get; set; }
        string? TableName { get; set; }
        string? CompareKeys { get; set; }
    }
}
