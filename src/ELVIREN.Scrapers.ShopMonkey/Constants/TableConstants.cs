/*
 * Gives the table names for customers, orders, vehicles and services as constants that the
 * compiler copies into each caller at build time.
 */
namespace ELVIREN.Scrapers.ShopMonkey.Constants;

public static class TableConstants
{
    public const string TABLE_CUSTOMERS = "Shopmonkey_Customers";
    public const string TABLE_ORDERS = "Shopmonkey_Orders";
    public const string TABLE_VEHICLES = "Shopmonkey_Vehicles";
    public const string TABLE_SERVICES = "ShopMonkey_Services";
}
