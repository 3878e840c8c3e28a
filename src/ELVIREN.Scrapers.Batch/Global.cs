/*
 * Holds two settable static configuration collections shared across the whole process.
 */
using System.Collections;

namespace ELVIREN.Scrapers.Batch {
    internal static class Global {
        public static Hashtable Config { get; set; }
        public static IDictionary AppConfig { get; set; }
    }
}
