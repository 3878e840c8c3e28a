/*
 * Fetches HTML for a URL or posts a body, both returning strings, with asynchronous disposal.
 */
namespace ELVIREN.Scrapers.Batch.Core.Contracts
{
    public interface IBrowserContext
    {
        ValueTask DisposeAsync();
        Task<string> GetHTML(string requestURL);
        Task<string> Post(string requestURL, string body);
    }
}
