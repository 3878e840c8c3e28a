/*
 * Returns customers as a DataTable, either all of them or based on a customerIDs string.
 */
using ELVIREN.Scrapers.Batch.Core.Models;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Service
{
    public interface IOnlineSMSAccountService
    {
        DataTable GetCustomers();
        DataTable GetCustomers(string customerIDs);
    }
}
