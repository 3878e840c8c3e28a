/*
 * Holds three nullable database connection strings, each null until assigned.
 */
namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class ConnectionStrings
    {
        public string? CSI03ConnectionString { get; set; }
        public string? V2ReportsConnectionString { get; set; }
        public string? AutoRepairSMSConnectionString { get; set; }
    }
}
