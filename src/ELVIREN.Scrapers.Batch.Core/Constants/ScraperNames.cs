/*
 * Scraper names whose values equal their field names through nameof, so Google holds "Google".
 */
namespace ELVIREN.Scrapers.Batch.Core.Constants
{
    public static class ScraperNames
    {
        public const string Google = nameof(Google);
        public const string Yelp = nameof(Yelp);
        public const string Carwise = nameof(Carwise);
        public const string Carfax = nameof(Carfax);
        public const string Kukui = nameof(Kukui);
        public const string SureCritic = nameof(SureCritic);

        /// <summary>
        /// All returns the same six-element array on every read, so changing an element changes it
        /// for every caller.
        /// </summary>
        public static string[] All { get; } = [
            Google,
            Yelp,
            Carwise,
            Carfax,
            Kukui,
            SureCritic
        ];
    }
}
