/*
 * Holds the string keys that tie each renderer and scraper implementation to its keyed
 * registration. Values follow a Category.Name pattern, and lookups match on the text, so renaming
 * a value breaks resolution while renaming a field does not.
 */
namespace ELVIREN.Scrapers.Batch.Core.Constants
{

    /// <summary>
    /// Constant strings used for keyed services
    /// </summary>
    public static class IocConstants
    {
        /// <summary>
        /// Three renderer keys, each prefixed with "Renderer.".
        /// </summary>
        public const string PlaywrightRenderer = "Renderer.Playwright";
        public const string ScrapingAntRenderer = "Renderer.ScrapingAnt";
        public const string HttpClientRenderer = "Renderer.HttpClient";
        public const string CarfaxScraper = "Scraper.Carfax";
        public const string CarwiseScraper = "Scraper.Carwise";
        public const string DealerRaterScraper = "Scraper.DealerRater";
        public const string GoogleScraper = "Scraper.Google";
        public const string KukuiScraper = "Scraper.Kukui";
        public const string Loc8NearMeScraper = "Scraper.Loc8NearMe";
        public const string RepairPALScraper = "Scraper.RepairPAL";
        public const string SureCriticScraper = "Scraper.SureCritic";
        public const string YelpScraper = "Scraper.Yelp";
        public const string TekionScraper = "Scraper.Tekion";
        public const string AllDataOnlineScraper = "Scraper.AllDataOnline";
        public const string ShopMonkeyScraper = "Scraper.ShopMonkey";
        public const string AutoFluentScraper = "Scraper.AutoFluent";
        /// <summary>
        /// Unlike its neighbours, this field name has no Scraper suffix, yet its value still uses
        /// the "Scraper." prefix.
        /// </summary>
        public const string TireMasterView = "Scraper.TireMasterView";
    }
}
