/*
 * Returns the customer list as an untyped DataTable.
 */
using ELVIREN.Scrapers.Batch.Core.Models;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface IOnlineSMSAccountRepository
    {
        DataTable GetCustomers();
    }
}
