/*
 * Describes a package as read from its manifest file with Json.NET; the package type is read and
 * written as its enum name rather than its number.
 */
namespace Melrezo.Hosting.Packages
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Melrezo.Client.Models;
    using SemVer;

    public class PackageManifest
    {
        public string Name { get; set; }

        public Version Version { get; set; }
        
        [JsonConverter(typeof(StringEnumConverter))]
        public PackageType Type { get; set; }
        
        public string Application { get; set; }
        
        /// <summary>
        /// Relative to the package folder; the cache joins the two and marks the package as failed
        /// if the file is missing.
        /// </summary>
        public string ApplicationPath { get; set; }
        
        public string Runner { get; set; }
        
        public string FrameworkName { get; set; }
        
        public string FrameworkVersion { get; set; }
    }
}
