/*
 * Column names kept as string constants, so code that refers to them shares one spelling.
 */
namespace ELVIREN.Scrapers.Tekion.Constants
{
    public static class ColumnConstants
    {
        public const string COLUMN_ID = "Id";
        public const string COLUMN_RO_ID = "RoId";
        public const string COLUMN_TENANT_ID = "TenantId";
        public const string COLUMN_DEALER_ID = "DealerId";
    }
}
