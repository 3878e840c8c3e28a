/*
 * Reads a JSON file into a token tree, then answers two questions about it: whether "status" says
 * success, and which hits sit under data.tableRequest.hits, each mapped into a new DataRow of a
 * caller-given schema.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELVIREN.Scrapers.Tekion.Models
{
    public partial class TekionFileParser
    {
        private readonly JToken root;

        private TekionFileParser(JToken root)
        {
            this.root = root;
        }

        public bool IsSuccessful()
        {
            var token = root.SelectToken("status");

            if (token == null)
            {
                return false;
            }

            // Exact, case-sensitive match, so "Success" counts as failure.
            return string.Equals(token.Value<string>(), "success");
        }

        public IEnumerable<DataRow> GetHits(DataTable schema)
        {
            var hits = root.SelectToken("data.tableRequest.hits");

            if (hits == null)
            {
                yield break;
            }

            foreach (var part in hits.Children())
            {
                // NewRow gives the row the schema's columns but does not add it to the table;
                // callers must add it themselves.
                var row = schema.NewRow();

                MapRepairOrder(part, row);

                yield return row;
            }
        }

        public static TekionFileParser Parse(string filename)
        {
            return new(JsonConvert.DeserializeObject<JToken>(File.ReadAllText(filename)));
        }
    }
}
