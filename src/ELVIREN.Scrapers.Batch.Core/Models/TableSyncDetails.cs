/*
 * Pairs a source and a destination table name with compare keys and a flag for truncating before
 * load.
 */
namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class TableSyncDetails
    {
        public string? SourceTable { get; set; }
        public string? DestinationTable { get; set; }
        public string? CompareKeys { get; set; }
        public bool TruncateBeforeLoad { get; set; }
    }
}
