/*
 * Holds integer paging figures: current page, row, total records and total pages.
 */
namespace ELVIREN.Scrapers.Carfax.Responses
{
    internal class PaginationDetails
    {
        public int Page { get; set; }
        public int Row { get; set; }
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }
    }
}
