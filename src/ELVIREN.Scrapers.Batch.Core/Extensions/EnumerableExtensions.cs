/*
 * Splits a sequence, or a DataTable's rows, lazily into consecutive lists of at most size items,
 * keeping their order; the last list holds any remainder.
 */
using System.Data;

namespace ELVIREN.Scrapers.Batch.Core.Extensions;

public static class EnumerableExtensions
{
    public static IEnumerable<ICollection<T>> Chunkify<T>(this IEnumerable<T> items, int size)
    {
        var chunk = new List<T>(size);

        foreach (var item in items)
        {
            chunk.Add(item);

            if (chunk.Count >= size)
            {
                yield return chunk;
                // A fresh list replaces the yielded one because the caller keeps it, so five items
                // with size 2 give lists of 2, 2 and 1.
                chunk = new List<T>(size);
            }
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }

    public static IEnumerable<ICollection<DataRow>> Chunkify(this DataTable table, int size)
    {
        // An empty table yields nothing and never allocates a list.
        if (table.Rows.Count == 0) yield break;

        var chunk = new List<DataRow>(size);

        foreach (DataRow item in table.Rows)
        {
            chunk.Add(item);

            if (chunk.Count >= size)
            {
                yield return chunk;
                chunk = new List<DataRow>(size);
            }
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }
}
