/*
 * Plain classes for a repair-order response: a status string and a data block holding key, count
 * and next-page token.
 */
namespace ELVIREN.Scrapers.Tekion.Responses
{
    public class RepairOrderResponse
    {
        public TableRequest Data { get; set; }

        public string Status { get; set; }
    }

    public class TableRequest
    {
        public string Key { get; set; }

        public long Count { get; set; }

        public string NextPageToken { get; set; }
    }
}
