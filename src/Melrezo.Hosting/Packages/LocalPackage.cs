/*
 * Defines the contracts for a package cache and a package reader, a zip-based reader, and the
 * models for installed packages and their jobs. ZipPackageReader buffers the incoming stream,
 * reads melrezo.manifest.json from the archive, and derives the target folder as
 * root/name/version. It refuses any folder that falls outside root, replaces an existing folder of
 * the same name and version, and then extracts the archive. LocalPackage holds either a manifest
 * or an error message, and LocalJob points back to its package.
 */
namespace Melrezo.Hosting.Packages
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Threading.Tasks;
    using Melrezo.Client.Models;
    using Newtonsoft.Json;

    public interface IPackageCache
    {
        Task<IEnumerable<LocalPackage>> GetPackages();
        Task<IEnumerable<LocalJob>> GetJobs();
        Task<LocalPackage> GetPackage(string package, string version);
        Task<LocalJob> GetJob(string package, string version, string job);
        Task<LocalPackage> Install(Stream package);
        Task Clear();
    }

    public record ExtractedPackage(string Path, PackageType Type);

    public interface IPackageReader
    {
        Task<ExtractedPackage> ExtractPackage(Stream package, string root);
    }

    /// <summary>A package is a zip with melrezo.manifest.json at its top; it is extracted to root/name/version.</summary>
    public class ZipPackageReader : IPackageReader
    {
        public async Task<ExtractedPackage> ExtractPackage(Stream package, string root)
        {
            // ZipArchive in Read mode needs a seekable stream, so the whole upload is copied into
            // memory first.
            var buffer = new MemoryStream();
            await package.CopyToAsync(buffer);
            using var zip = new ZipArchive(buffer, ZipArchiveMode.Read);
            var entry = zip.GetEntry("melrezo.manifest.json") ?? throw new PackageException("The package has no melrezo.manifest.json.");
            PackageManifest manifest;
            using (var reader = new StreamReader(entry.Open()))
            {
                manifest = JsonConvert.DeserializeObject<PackageManifest>(await reader.ReadToEndAsync());
            }
            // Example: root "/pkgs", name "tool" and version 1.2.0 give "/pkgs/tool/1.2.0".
            var path = System.IO.Path.Combine(root, manifest.Name, manifest.Version.ToString());
            // The separator after root keeps a sibling such as "/pkgs2" from passing the prefix
            // test, and it also rejects root itself. With name ".." and version "1.0" the full
            // path becomes "/1.0", which fails the test.
            if (!System.IO.Path.GetFullPath(path).StartsWith(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root)) + System.IO.Path.DirectorySeparatorChar))
            {
                throw new PackageException("The package's name and version must name a folder inside the package folder.");
            }
            // ExtractToDirectory without overwrite throws on existing files, and deleting the
            // folder first also keeps files the new zip lacks from lingering.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            zip.ExtractToDirectory(path);
            return new ExtractedPackage(path, manifest.Type);
        }
    }

    /// <summary>An installed package, or one that could not be read (HasError).</summary>
    public class LocalPackage
    {
        /// <summary>
        /// Jobs exposes this same list, which code in this assembly fills.
        /// </summary>
        internal readonly List<LocalJob> jobs = [];

        public LocalPackage(string path, PackageManifest manifest)
        {
            Path = path;
            Manifest = manifest;
        }

        /// <summary>
        /// With no manifest, Name and Version fall back to the path's last two segments.
        /// </summary>
        public LocalPackage(string path, string errorMessage)
        {
            Path = path;
            Error(errorMessage);
        }

        public string Path { get; }
        public PackageManifest Manifest { get; }
        /// <summary>
        /// Example: Path "/pkgs/tool/1.2.0" with no manifest gives Name "tool" and Version "1.2.0".
        /// </summary>
        public string Name => Manifest?.Name ?? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Path));
        public string Version => Manifest?.Version?.ToString() ?? System.IO.Path.GetFileName(Path);
        public string ClientVersion { get; set; }
        public IEnumerable<LocalJob> Jobs => jobs;
        /// <summary>
        /// Error can also mark a package that was built with a manifest.
        /// </summary>
        public bool HasError => ErrorMessage != null;
        public string ErrorMessage { get; private set; }

        public void Error(string message) => ErrorMessage = message;
    }

    /// <summary>A job that a package lists (`list -jv`).</summary>
    public class LocalJob
    {
        public string JobType { get; set; }

        [JsonIgnore]
        public LocalPackage Package { get; set; }
    }
}
