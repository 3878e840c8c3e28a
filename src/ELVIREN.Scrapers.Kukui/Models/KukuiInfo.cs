/*
 * Identifies one Kukui client and location; ZapiScraper builds API URLs from it and writes it to
 * the config file as JSON.
 */
namespace ELVIREN.Scrapers.Kukui.Models;

public class KukuiInfo
{
    public string Layout { get; set; }
    public string ClientId { get; set; }
    public string LocationId { get; set; }
}
