/*
 * Table names kept as string constants, each prefixed "Tekion_", for the RO, jobs, customers,
 * addresses, phones, fees and vehicles.
 */
namespace ELVIREN.Scrapers.Tekion.Constants
{
    public static class TableConstants
    {
        public const string TABLE_RO = "Tekion_RO";
        public const string TABLE_JOBS = "Tekion_Jobs";
        public const string TABLE_CUSTOMERS = "Tekion_Customers";
        public const string TABLE_ADDRESSES = "Tekion_Addresses";
        public const string TABLE_PHONES = "Tekion_Phones";
        public const string TABLE_FEES = "Tekion_Fees";
        public const string TABLE_VEHICLES = "Tekion_Vehicles";
    }
}
