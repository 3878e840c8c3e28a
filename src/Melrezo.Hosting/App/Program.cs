using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Melrezo.Client;
using Melrezo.Execution.Host;
using Melrezo.Hosting.Packages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melrezo.Hosting
{
    /// <summary>
    /// melrezo                    runs this node: takes runs from the Melrezo API until it asks the node to shut down
    /// melrezo set-apikey KEY     writes the API key into the settings file (Paths.SettingsFile)
    /// The settings file also holds ApiUrl, NodeName (default: the machine's name) and PollDelay (milliseconds).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exactly two arguments starting with set-apikey write the key and exit; any other
        /// arguments fall through to running the node.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // A missing settings file reads as an empty object, so every default below applies.
            var settings = File.Exists(Paths.SettingsFile) ? JObject.Parse(File.ReadAllText(Paths.SettingsFile)) : new JObject();

            if (args.Length == 2 && args[0] == "set-apikey")
            {
                // Other settings already in the file are kept; only ApiKey is replaced.
                settings["ApiKey"] = args[1];
                // The settings folder may not exist before the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.SettingsFile));
                File.WriteAllText(Paths.SettingsFile, settings.ToString(Formatting.Indented));
                Console.WriteLine("API key written to " + Paths.SettingsFile);
                return 0;
            }

            var apiUrl = new Uri((string)settings["ApiUrl"] ?? "https://api.melrezo.com/");
            // A missing key becomes an empty string and is passed on as is.
            var apiKey = (string)settings["ApiKey"] ?? "";
            var nodeName = (string)settings["NodeName"] ?? Environment.MachineName;
            var shutdown = new RemoteShutdown();

            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddSingleton(shutdown);
            builder.Services.AddSingleton<IPackageCache>(sp => new PackageCache(Paths.PackageRoot, new ZipPackageReader(), sp.GetRequiredService<ILogger<PackageCache>>()));
            builder.Services.AddHostedService(sp => new NodeService(apiUrl, apiKey, nodeName, new NodeClient(apiUrl, apiKey), new ResultsChannel(apiUrl, apiKey),
                sp.GetRequiredService<IPackageCache>(), sp.GetRequiredService<ILogger<NodeService>>(), shutdown)
            {
                PollDelay = (int?)settings["PollDelay"] ?? 5000,
            });
            using var host = builder.Build();

            try
            {
                // Only an InvalidApiKeyException from starting the services exits with code 1; any
                // other exception propagates.
                await host.StartAsync();
            }
            catch (InvalidApiKeyException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            // Waits for a normal host shutdown or for shutdown's token to be cancelled.
            // ContinueWith turns the cancelled delay into a completed task.
            await Task.WhenAny(host.WaitForShutdownAsync(), Task.Delay(Timeout.Infinite, shutdown.Token).ContinueWith(_ => { }));
            // Runs in both cases, so hosted services get their stop call.
            await host.StopAsync();
            return 0;
        }
    }
}
