using ELVIREN.Scrapers.Batch.Domain;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface ISocialMediaScraper
    {
        Task<DataTable> GetReviews(string url, ExistingDataValidator validator);
    }
}
