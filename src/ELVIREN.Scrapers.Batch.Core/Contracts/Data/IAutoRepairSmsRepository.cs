/*
 * Reads VINs and a VIN table schema as DataTables, and exports a filled table.
 */
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface IAutoRepairSmsRepository
    {
        DataTable GetVinsToDecode();
        DataTable GetVinTableSchema();
        int ExportVins(DataTable table);
    }
}
