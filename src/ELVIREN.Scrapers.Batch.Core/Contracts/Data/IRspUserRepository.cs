/*
 * Returns the user list as an untyped DataTable.
 */
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Contracts.Data
{
    public interface IRspUserRepository
    {
        DataTable GetUsers();
    }
}
