/*
 * Holds one review's date, rating, message and username as strings, each empty by default.
 */
namespace ELVIREN.Scrapers.Carfax.Responses
{
    internal class Item
    {
        public string Date { get; set; } = "";
        public string Rating { get; set; } = "";
        public string Message { get; set; } = "";
        public string Username { get; set; } = "";
    }
}
