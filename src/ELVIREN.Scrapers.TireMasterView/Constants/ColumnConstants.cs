/*
 * Holds shared column-name strings for the Id and OrderId columns.
 */
namespace ELVIREN.Scrapers.TireMasterView.Constants
{
    public static class ColumnConstants
    {
        public const string COLUMN_ID = "Id";
        public const string COLUMN_ORDER_ID = "OrderId";
    }
}
