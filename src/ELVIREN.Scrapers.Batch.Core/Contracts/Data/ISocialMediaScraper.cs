/*
 * Asynchronously returns a DataTable of reviews for a URL, using the supplied
 * IExistingDataValidator.
 */
using ELVIREN.Scrapers.Core.Contract;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface ISocialMediaScraper
    {
        Task<DataTable> GetReviews(string url, IExistingDataValidator validator);
    }
}
