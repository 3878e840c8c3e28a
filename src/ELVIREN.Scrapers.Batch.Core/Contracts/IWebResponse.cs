/*
 * Exposes a request's URL, the request body and the response body.
 */
namespace ELVIREN.Scrapers.Batch.Core.Contracts
{
    public interface IWebResponse
    {
        string Url { get; }
        string RequestBody { get; }
        string ResponseBody { get; }
    }
}
