/*
 * Carries a VIN together with two nullable companion strings, Vin8 and Vin10.
 */
namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class VinRequestModel
    {
        public string? Vin { get; set; }
        public string? Vin8 { get; set; }
        public string? Vin10 { get; set; }
    }
}
