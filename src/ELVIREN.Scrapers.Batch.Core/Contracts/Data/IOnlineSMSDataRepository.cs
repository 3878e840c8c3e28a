/*
 * Per-customer access to named tables: write a DataTable, read rows as a whole table or as a set
 * limited to given columns, fetch schemas for several tables, and get or set a last-updated time.
 */
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface IOnlineSMSDataRepository
    {
        int PutData(string tableName, DataTable table);
        public DataTable GetData(string customerId, string tableName);
        public HashSet<DataRow> GetData(string customerId, string tableName, string[] columns);
        public DataSet GetSchema(string[] tableNames);

        public DateTime? GetLastUpdated(string customerID, string tableName);
        public void SetLastUpdated(string customerID, string tableName, DateTime lastUpdated);
    }
}
