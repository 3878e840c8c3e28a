/*
 * Holds the names of four tables, for repair orders, items, vehicles and customers, each prefixed
 * with TireMasterView.
 */
namespace ELVIREN.Scrapers.TireMasterView.Constants
{
    public static class TableConstants
    {
        public const string TABLE_RO = "TireMasterView_RepairOrder";
        public const string TABLE_ITEMS = "TireMasterView_Items";
        public const string TABLE_VEHICLE = "TireMasterView_Vehicle";
        public const string TABLE_CUSTOMER = "TireMasterView_Customer";
    }
}
