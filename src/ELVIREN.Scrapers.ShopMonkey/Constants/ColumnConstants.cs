/*
 * Gives the identifier column's name as a compile-time constant.
 */
namespace ELVIREN.Scrapers.ShopMonkey.Constants;

public static class ColumnConstants
{
    public const string COLUMN_ID = "Id";
}
