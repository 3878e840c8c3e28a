/*
 * A parent table with child tables, each having its own compare keys.
 */
using System.Linq;

namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class CompareDetails : ChildCompareDetails
    {
        public ChildCompareDetails[] Children { get; set; } = [];

        /// <summary>
        /// The parent's table comes first, then each child's in array order, with null names kept;
        /// parent A with children B and C gives [A, B, C].
        /// </summary>
        public string[] GetTables()
        {
            var tables = new List<string>(Children.Length + 1)
            {
                TableName
            };
            tables.AddRange(Children.Select(x => x.TableName));
            return [.. tables];
        }
    }
}
