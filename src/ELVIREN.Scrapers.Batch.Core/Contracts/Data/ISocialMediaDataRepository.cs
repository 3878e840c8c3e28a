/*
 * Reads customers and per-account data, exports a table, and sets an account status; GetData may
 * return null.
 */
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface ISocialMediaDataRepository
    {
        DataTable GetCustomers();
        DataTable? GetData(string accountId);
        int ExportData(DataTable table);
        public void SetStatus(string accountId, string status);
    }
}
