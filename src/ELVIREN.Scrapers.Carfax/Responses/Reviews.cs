/*
 * Pairs paging details with an array of review items, empty by default.
 */
using System;

namespace ELVIREN.Scrapers.Carfax.Responses
{
    class Reviews
    {
        public PaginationDetails PaginationDetails { get; set; } = null!;
        public Item[] Items { get; set; } = Array.Empty<Item>();
    }
}
