/*
 * Keeps an in-memory list of the packages unpacked under a root folder, which holds one folder per
 * package and one folder per version inside it, and loads that list lazily on first use. Every
 * public query first triggers the one-time load, which reads the version folders with up to ten
 * reads in flight at once. Reading a folder parses its manifest, checks that the application file
 * exists, then runs the application to discover its jobs. Any failure is recorded as an error on
 * the package instead of being thrown. Installing extracts a stream into the root, runs npm for
 * npm packages, and reads the result into the same list.
 */
namespace Melrezo.Hosting.Packages
{
    using Newtonsoft.Json;
    using Microsoft.Extensions.Logging;
    using Melrezo.Client.Models;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class PackageCache : IPackageCache
    {
        /// <summary>
        /// Admits one loader at a time, so concurrent first calls run a single load while the
        /// others wait and then find isInitialized set.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private readonly IPackageReader reader;
        private readonly ILogger<PackageCache> logger;
        /// <summary>
        /// Shared by the parallel reads during loading and by Install, so changes go through
        /// lock(packages); a package stays in the list even when it carries an error.
        /// </summary>
        private readonly List<LocalPackage> packages;

        /// <summary>
        /// Set only after a complete load, and checked both before and after taking the semaphore
        /// so that callers which waited do not load a second time.
        /// </summary>
        private bool isInitialized = false;

        public PackageCache(string root, IPackageReader reader, ILogger<PackageCache> logger)
        {
            // A null, empty or whitespace root is rejected; reader and logger are stored as given.
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new ArgumentNullException(nameof(root));
            }

            this.Root = root;
            this.reader = reader;
            this.logger = logger;
            this.packages = new List<LocalPackage>();

            // Creating the folder up front keeps the directory enumeration in LoadCache from
            // throwing DirectoryNotFoundException on a fresh root.
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }
        }

        public string Root { get; }

        internal async Task LoadCache()
        {
            if (isInitialized)
            {
                return;
            }

            await semaphore.WaitAsync();

            try
            {
                if (isInitialized)
                    return;

                logger.LogDebug("Loading package cache from " + Root);

                // Starting from an empty list means a load replaces whatever an earlier failed
                // attempt left behind.
                packages.Clear();
                List<Task> reads = new List<Task>();
                // This local limiter shadows the field; because its scope is the try block, the
                // finally below releases the field.
                SemaphoreSlim semaphore = new SemaphoreSlim(10, 10);

                foreach (var package in Directory.GetDirectories(Root))
                {
                    foreach (var version in Directory.GetDirectories(package))
                    {
                        // Waiting before each start means an eleventh version folder is not read
                        // until one of the first ten finishes.
                        await semaphore.WaitAsync();
                        reads.Add(
                            ReadPackageFromCache(version)
                            .ContinueWith(p =>
                            {
                                semaphore.Release();
                            })
                        );
                    }
                }

                await Task.WhenAll(reads);

                isInitialized = true;
                logger.LogDebug("Package cache loaded");

            }
            catch (Exception ex)
            {
                // isInitialized stays false after a failure, so the next query attempts the load
                // again.
                logger?.LogError(ex, "Unhandled exception in LoadCache");
                throw;
            }
            finally
            {
                // Releases the loader gate on every exit, including the early return taken when
                // another caller finished loading first.
                semaphore.Release();
            }
        }

        public async Task<IEnumerable<LocalPackage>> GetPackages()
        {
            if (!isInitialized)
            {
                await LoadCache();
            }

            // OrderBy is deferred, so the sort runs over the shared list when the caller
            // enumerates the result.
            return packages
                .OrderBy(p => p.Name)
                .ThenBy(p => p.Version);
        }

        public async Task<IEnumerable<LocalJob>> GetJobs()
        {
            if (!isInitialized)
            {
                await LoadCache();
            }

            // Jobs from every package are flattened and sorted by package name, package version,
            // then job type.
            return packages.SelectMany(p => p.Jobs)
                .OrderBy(p => p.Package.Name)
                .ThenBy(p => p.Package.Version)
                .ThenBy(p => p.JobType);
        }

        public async Task<LocalPackage> GetPackage(string package, string version)
        {
            if (!isInitialized)
            {
                await LoadCache();
            }

            // Arguments are checked only after the load, so even a call with bad arguments
            // triggers the load.
            if (string.IsNullOrWhiteSpace(package))
            {
                throw new ArgumentNullException(nameof(package));
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            // Matching ignores case under the current culture, and no match gives null.
            return packages
                .Where(p =>
                    p.Name.Equals(package, StringComparison.CurrentCultureIgnoreCase) &&
                    p.Version.Equals(version, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();
        }

        public async Task<LocalJob> GetJob(string package, string version, string job)
        {
            if (!isInitialized)
            {
                await LoadCache();
            }

            if (string.IsNullOrWhiteSpace(package))
            {
                throw new ArgumentNullException(nameof(package));
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (string.IsNullOrWhiteSpace(job))
            {
                throw new ArgumentNullException(nameof(job));
            }

            // Matches through each job's back-link to its package, with the same case-insensitive
            // rules as GetPackage.
            return packages.SelectMany(p => p.Jobs)
                .Where(p =>
                    p.JobType.Equals(job, StringComparison.CurrentCultureIgnoreCase) &&
                    p.Package.Name.Equals(package, StringComparison.CurrentCultureIgnoreCase) &&
                    p.Package.Version.Equals(version, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();
        }

        public async Task<LocalPackage> Install(Stream package)
        {
            if (!isInitialized)
            {
                await LoadCache();
            }

            // The reader unpacks the stream under Root and reports the folder it used and the
            // package type.
            var extracted = await reader.ExtractPackage(package, Root);

            if (extracted.Type == PackageType.Npm)
            {
                // Dependencies must be in place before the read below, because reading runs the
                // application to list its jobs.
                await NpmInstall(extracted.Path);
            }

            // The package is returned even when it ended up with an error, so callers should check
            // HasError.
            return await ReadPackageFromCache(extracted.Path);
        }

        private async Task NpmInstall(string path)
        {
            using Process process = new Process();

            if (OS.IsWindows())
            {
                // PATH is split on ';' and '=', and the first piece containing "nodejs" (ignoring
                // case) is taken as the Node.js folder.
                var npmPath = Environment.GetEnvironmentVariable("path").Split('=', ';').FirstOrDefault(p => p.Contains("nodejs", StringComparison.CurrentCultureIgnoreCase));
                if (string.IsNullOrEmpty(npmPath))
                {
                    throw new DirectoryNotFoundException("Cannot find the nodejs path in the 'PATH' environment variable.");
                }

                // Runs node.exe directly with the npm CLI script, quoting the script path because
                // it may contain spaces.
                process.StartInfo.FileName = Path.Combine(npmPath, "node.exe");
                process.StartInfo.Arguments = "\"" + Path.Combine(npmPath, "node_modules", "npm", "bin", "npm-cli.js") + "\" install --production";
            }
            else
            {
                // On other systems npm is expected to be found through PATH.
                process.StartInfo.FileName = "npm";
                process.StartInfo.Arguments = "install --production";
            }

            // npm runs in the package folder and installs only production dependencies.
            process.StartInfo.WorkingDirectory = path;
            process.Start();

            await process.WaitForExitAsync();

            // A non-zero exit ends the install with a PackageException before the package is read.
            if (process.ExitCode != 0)
            {
                throw new PackageException($"npm install exited with code {process.ExitCode}");
            }
        }

        public Task Clear()
        {
            // Deletes the root and everything in it, then recreates it empty; isInitialized is
            // left set, so later queries return the empty list without reloading.
            Directory.Delete(this.Root, true);
            Directory.CreateDirectory(this.Root);
            lock (packages)
            {
                packages.Clear();
            }
            return Task.CompletedTask;
        }

        private async Task<LocalPackage> ReadPackageFromCache(string packagePath)
        {
            logger.LogDebug("Loading package " + Path.GetRelativePath(Root, packagePath));

            LocalPackage package;
            PackageManifest manifest = null;

            try
            {
                // A null result means neither the new nor the legacy manifest file exists.
                manifest = await ReadManifestFromCache(packagePath);

                if (manifest == null)
                {
                    package = new LocalPackage(packagePath, "Could not find or read package manifest.");
                }
                else
                {
                    package = new LocalPackage(packagePath, manifest);
                }

            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Unable to read package file " + packagePath);
                package = new LocalPackage(packagePath, "Could not read package file.");
            }

            lock (packages)
            {
                // Removing by path first keeps one entry per folder, so reinstalling into the same
                // folder replaces the old entry.
                packages.RemoveAll(p => p.Path == packagePath);
                packages.Add(package);
            }

            // The package is already listed at this point, so any error found below is recorded on
            // the listed entry.
            if (!package.HasError)
            {
                // ApplicationPath is relative to the package folder.
                var applicationPath = Path.Combine(packagePath, package.Manifest.ApplicationPath);

                if (!File.Exists(applicationPath))
                {
                    var message = $"Unable to find application at {applicationPath}";
                    logger?.LogError(message);
                    package.Error(message);
                }
                else
                {
                    JobList jobList = null;
                    string trimmedJsonOutput = null;
                    try
                    {
                        jobList = new JobList(package);
                        // The application is run to print its job list, with a limit of 90000
                        // milliseconds, which matches the 90 seconds in the timeout message.
                        await jobList.RunAsync(90000);

                        logger.LogTrace($"Package {Path.GetRelativePath(Root, packagePath)} loaded in {jobList.RunDuration}");

                        if (jobList.TimedOut)
                        {
                            throw new JobDiscoveryException(package.Manifest.Application + " failed to list jobs within 90 seconds.");
                        }

                        // Any text on the error stream counts as failure, even when the exit code
                        // is zero.
                        if (jobList.ExitCode != 0 || !string.IsNullOrWhiteSpace(jobList.Error))
                        {
                            throw new JobDiscoveryException($"{package.Manifest.Application} threw an exception or exited with a code that did not indicate success ({jobList.ExitCode}): {jobList.Error}");
                        }

                        trimmedJsonOutput = TrimJson(jobList.Output);
                        // Only ClientVersion and Jobs are taken from the output; any other fields
                        // are ignored.
                        var root = JsonConvert.DeserializeAnonymousType(trimmedJsonOutput, new
                        {
                            ClientVersion = "",
                            Jobs = new LocalJob[0]
                        });

                        package.ClientVersion = root.ClientVersion;

                        foreach (var job in root.Jobs)
                        {
                            package.jobs.Add(job);
                            // The back-link is what GetJobs and GetJob use to sort and match jobs
                            // by package name and version.
                            job.Package = package;
                        }
                    }
                    catch (JsonException jex)
                    {
                        var error = "Error getting job list from " + package.Manifest.Application + " in " + package.Name + " " + package.Version;

                        // Both the log entry and the package error include the trimmed output, so
                        // the text that failed to parse can be inspected.
                        error += Environment.NewLine + "Output:" + Environment.NewLine + trimmedJsonOutput;

                        logger?.LogError(jex, error);

                        package.Error(error + ": Unable to parse job list from application." + Environment.NewLine + Environment.NewLine + trimmedJsonOutput);
                    }
                    catch (Exception ex)
                    {
                        // This covers the timeout, bad exit codes and any failure in TrimJson, and
                        // reports the run time and exit code with the exception.
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Error getting job list from " + package.Manifest.Application + " in " + package.Name + " " + package.Version);
                        sb.AppendLine($"Execution Time: {jobList.RunDuration}");
                        sb.AppendLine($"Timed out: {jobList.TimedOut}");
                        sb.AppendLine($"Exit code: {jobList.ExitCode}");

                        logger?.LogError(ex, sb.ToString());

                        package.Error($"{sb}: {ex}");
                    }
                }
            }

            return package;
        }


        private string TrimJson(string output)
        {
            // Keeps the text from the first '{' to the last '}': for
            // "Starting\n{\"Jobs\":[]}\nDone", start is 9 and end is 19, giving 11 characters.
            // With no '{' the start is -1, and Substring throws ArgumentOutOfRangeException.
            var start = output.IndexOf('{');
            var end = output.LastIndexOf('}');
            return output.Substring(start, end - start + 1);
        }

        private async Task<PackageManifest> ReadManifestFromCache(string packagePath)
        {
            // The new file name is preferred; a legacy manifest.json is renamed to it so that
            // later loads find it directly.
            string manifest = Path.Combine(packagePath, "melrezo.manifest.json");

            if (!File.Exists(manifest))
            {
                string legacyPath = Path.Combine(packagePath, "manifest.json");
                if (File.Exists(legacyPath))
                {
                    File.Move(legacyPath, manifest);
                }
                else
                {
                    // The caller turns null into a package that carries a "Could not find or read
                    // package manifest." error.
                    return null;
                }
            }

            using (StreamReader reader = new StreamReader(File.Open(manifest, FileMode.Open, FileAccess.Read)))
            {
                var root = await reader.ReadToEndAsync();
                // JSON errors are not caught here; they reach ReadPackageFromCache and produce a
                // "Could not read package file." error.
                return JsonConvert.DeserializeObject<PackageManifest>(root);
            }
        }
    }
}
