using System.Data;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace ELVIREN.Scrapers.Tekion.Models
{
    public partial class TekionFileParser
    {
        /// <summary>
        /// One shared scraper with a no-op logger, so saved files map rows exactly as live scraping
        /// does.
        /// </summary>
        private static readonly TekionScraper mapper = new(NullLogger<TekionScraper>.Instance);

        /// <summary>Maps a saved hit as the scraper maps a repair order.</summary>
        private static void MapRepairOrder(JToken hit, DataRow row) => mapper.MapRepairOrder(hit, row);
    }
}
