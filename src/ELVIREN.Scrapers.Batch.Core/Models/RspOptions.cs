/*
 * Holds a base URL and a default username and password, each null until assigned.
 */
namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class RspOptions
    {
        public string? BaseURL { get; set; }
        public string? DefaultUsername { get; set; }
        public string? DefaultPassword { get; set; }
    }
}
