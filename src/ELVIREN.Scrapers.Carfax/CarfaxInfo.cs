/*
 * Holds a company code string for one business.
 */
namespace ELVIREN.Scrapers.Carfax
{
    public class CarfaxInfo
    {
        public string CompanyCode { get; set; } = null!;
    }
}
