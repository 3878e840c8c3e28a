/*
 * Names a table and its compare keys; it is the base of CompareDetails.
 */
namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class ChildCompareDetails
    {
        public string? TableName { get; set; }
        public string? CompareKeys { get; set; }
    }
}
