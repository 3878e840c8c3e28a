/*
 * Data holder for a client identifier and a location identifier, the same pair of values KukuiInfo
 * carries.
 */
using Newtonsoft.Json;

namespace ELVIREN.Scrapers.Kukui.Models;

public class ZapiInfo
{
    public string ClientId { get; set; }
    public string LocationId { get; set; }
}
