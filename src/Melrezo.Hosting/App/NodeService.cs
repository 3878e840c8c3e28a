/*
 * Hosted service that registers this node with the Melrezo API, polls for assigned runs and runs
 * each one as a child process. StartAsync connects and then starts the polling loop in the
 * background without awaiting it. The loop calls AssignRuns every PollDelay milliseconds and
 * starts one AcquireAndRunJob task per assigned instance. Each run acquires its instance, opens a
 * results connection, finds or installs the package, adds API settings to the job config, starts a
 * JobRun and reports the exit code. StopAsync cancels the shared token source and waits for the
 * loop, which waits for the runs and then disconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melrezo.Client;
using Melrezo.Client.Models;
using Melrezo.Execution.Host;
using Melrezo.Hosting.Packages;

namespace Melrezo.Hosting
{
    public class NodeService : IHostedService
    {
        private readonly Uri apiUrl;
        private readonly string apiKey;
        private readonly string nodeName;
        /// <summary>
        /// The client must be non-null, and Connect must set node before any other call that reads
        /// node.Organization or node.Id.
        /// </summary>
        private readonly INodeClient api;
        private readonly ResultsChannel resultsChannel;
        private readonly IPackageCache packageCache;
        private readonly ILogger<NodeService> logger;
        private readonly RemoteShutdown shutdown;
        /// <summary>
        /// Linked to the token given to StartAsync. StopAsync, a remote shutdown request or a 401
        /// response cancel it, and it ends the polling loop.
        /// </summary>
        private CancellationTokenSource cts;
        private Task listenTask;
        private Node node;

        public bool AttachDebugger { get; set; }
        /// <summary>
        /// The wait between polls in milliseconds, multiplied by the loop's pollFactor: with 5000
        /// ms it is 5000 ms while active and 10000 ms while inactive.
        /// </summary>
        public int PollDelay { get; set; } = 5000;

        /// <summary>
        /// One single-slot semaphore per package id, so concurrent runs that need the same missing
        /// package install it only once.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> packageLock = new ConcurrentDictionary<string, SemaphoreSlim>();

        public NodeService(Uri apiUrl, string apiKey, string nodeName, INodeClient api, ResultsChannel resultsChannel, IPackageCache packageCache, ILogger<NodeService> logger, RemoteShutdown shutdown)
        {
            this.apiUrl = apiUrl;
            this.apiKey = apiKey;
            this.nodeName = nodeName;
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.resultsChannel = resultsChannel ?? throw new ArgumentNullException(nameof(resultsChannel));
            this.packageCache = packageCache ?? throw new ArgumentNullException(nameof(packageCache));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.shutdown = shutdown;
        }

        public async Task StartAsync(CancellationToken cancel)
        {
            // Linking lets either the host's token or an internal Cancel stop the loop.
            cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            logger.LogInformation("Connecting to Melrezo...");
            logger.LogDebug($"API URL: {this.apiUrl}");
            logger.LogDebug($"Poll Delay: {TimeSpan.FromMilliseconds(PollDelay)}");
            await Connect();

            // The loop is not awaited here; StopAsync awaits it later. It starts before the
            // package cache is loaded below.
            listenTask = ListenForRuns(cts.Token);

            // Only the concrete PackageCache has LoadCache; other IPackageCache implementations
            // skip this step.
            var cache = this.packageCache as PackageCache;
            if (cache != null)
            {
                await cache.LoadCache();
            }
        }

        /// <summary>
        /// Registers using the node name, the current process id and the user name. An
        /// AuthenticationException becomes an InvalidApiKeyException, and any other exception
        /// propagates: to the host from StartAsync, or to the reconnect handler in the loop. If the
        /// call throws, node keeps its earlier value.
        /// </summary>
        private async Task Connect()
        {
            var currentProcess = Process.GetCurrentProcess();

            try
            {
                this.node = await api.Connect(nodeName, currentProcess.Id, Environment.UserName);
            }
            catch (AuthenticationException ex)
            {
                throw new InvalidApiKeyException($"Invalid API Key. Use 'melrezo set-apikey <key>' to update the API key.", ex);
            }
            
            logger.LogInformation("Connected to {organization}/{cluster} as {nodeName} (Node {nodeId})", node.Organization, node.Cluster, nodeName, node.Id);
        }

        private async Task ListenForRuns(CancellationToken cancel)
        {
            this.logger.LogDebug("Listening for jobs to run");
            // Every started run is kept here so the loop can wait for all of them before it
            // disconnects.
            List<Task> runTasks = new List<Task>();
            // 1 while the node is active, 2 while the API reports it inactive; it doubles the
            // delay between polls.
            int pollFactor = 1;
            // Set by 503 responses, socket errors or a failed reconnect, and cleared by the next
            // successful AssignRuns, so "Reconnected" is logged once per outage.
            bool connectionFailure = false;

            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    var assignment = default(Assignment);
                    // Used as a flag: a 409 sets it to 1, and the reconnect after the try block
                    // checks it.
                    var connectionTimedOut = 0;
                    try
                    {
                        assignment = await api.AssignRuns(this.node.Organization, this.node.Id);

                        if (connectionFailure)
                        {
                            connectionFailure = false;
                            logger.LogInformation("Reconnected to Melrezo API");
                        }

                        // A null assignment means the node is inactive. Only the first null in a
                        // row logs the message and switches pollFactor to 2; later ones take the
                        // continue, and the finally block still applies the delay.
                        if (assignment == null)
                        {
                            if (pollFactor != 1)
                            {
                                continue;
                            }

                            var message = "The maximum number of nodes allowed under the organization's billing plan has been exceeded and this node is now inactive. If the number of connected nodes drops below the limit, this node will become active again.";
                            logger.LogInformation(message);
                            pollFactor = 2;
                        }
                        else
                        {
                            // Cancels the loop and signals RemoteShutdown; the assignment's
                            // instances are not run.
                            if (assignment.IsShutdownRequested)
                            {
                                logger.LogInformation("Remote shutdown requested. Byeeee!");
                                cts.Cancel();
                                this.shutdown.Shutdown();
                            }
                            else
                            {
                                // A non-null assignment after an inactive period restores the
                                // normal poll rate.
                                if (pollFactor == 2)
                                {
                                    logger.LogInformation("This node is now active.");
                                    pollFactor = 1;
                                }

                                if (assignment.Instances.Any())
                                {
                                    logger.LogDebug("{jobCount} runs assigned", assignment.Instances.Count());
                                }

                                foreach (var instance in assignment.Instances)
                                {
                                    // Runs are not awaited, so they run alongside the polling.
                                    // They share the loop's token, so a shutdown cancels their
                                    // waits.
                                    runTasks.Add(this.AcquireAndRunJob(instance.InstanceId, cancel));
                                }
                            }
                        }
                    }
                    catch (MelrezoHttpRequestException httpEx) when (httpEx.StatusCode == 409)
                    {
                        // A 409 is handled as the node having timed out on the server; the
                        // reconnect happens below, after the catch blocks.
                        connectionTimedOut = 1;
                    }
                    catch (MelrezoHttpRequestException httpEx) when (httpEx.StatusCode == 401)
                    {
                        // 401 stops the node for good: it cancels the loop and requests a process
                        // shutdown.
                        logger.LogWarning("Cluster key has changed; node unauthorized. Shutting down.");
                        cts.Cancel();
                        this.shutdown.Shutdown();
                    }
                    catch (MelrezoHttpRequestException httpEx) when (httpEx.StatusCode == 503)
                    {
                        logger.LogWarning("Melrezo API temporarily unavailable.");
                        connectionFailure = true;
                    }
                    catch (HttpRequestException hrex) when (hrex.InnerException is SocketException sockEx)
                    {
                        logger.LogWarning($"Connection to Melrezo API interrupted: {sockEx.Message}");
                        connectionFailure = true;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and the loop keeps polling.
                        this.logger.LogError(ex, $"Unhandled exception in {nameof(NodeService)}.{nameof(ListenForRuns)}:\n{ex}");
                    }

                    // A successful reconnect clears the failure flag. A failed one sets it, and
                    // the next poll tries again with the previous node.
                    if (connectionTimedOut == 1)
                    {
                        logger.LogWarning("Node has timed out. Reconnecting to Melrezo...");
                        try
                        {
                            await Connect();
                            connectionFailure = false;
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning($"Reconnecting to Melrezo API failed: {ex.Message}");
                            connectionFailure = true;
                        }
                    }
                }
                finally
                {
                    // The delay runs in finally, so it also follows the continue and every caught
                    // error. The continuation swallows the cancellation, so the while condition,
                    // not an exception, ends the loop.
                    await Task.Delay(PollDelay * pollFactor, cancel).ContinueWith(tsk =>
                    {
                        // Prevent TaskCanceledException from being thrown for cancelled task
                    });
                }
            }

            // Waits for all runs; the continuation swallows their faults and cancellations so the
            // disconnect below still runs.
            await Task.WhenAll(runTasks).ContinueWith(tsk =>
            {
                // Prevent TaskCanceledExceptions from being thrown for cancelled tasks
            });

            try
            {
                // Only MelrezoHttpRequestException is ignored here; any other error faults the
                // loop task that StopAsync awaits.
                await api.Disconnect(node.Organization, node.Id);
            }
            catch (MelrezoHttpRequestException) { }
        }

        /// <summary>
        /// Acquires the instance and runs it. Any exception from RunJob is logged and reported
        /// through FailApp, not rethrown, so one failing run does not fault the WhenAll in the
        /// loop.
        /// </summary>
        private async Task AcquireAndRunJob(Guid instanceId, CancellationToken cancel)
        {
            AcquiredInstance instance = null;

            try
            {
                this.logger.LogDebug("{instanceId} Acquiring", instanceId);
                // Only HttpRequestException is caught here; the instance then stays null and the
                // warning below is logged.
                instance = await this.api.AcquireInstance(node.Organization, instanceId);
            }
            catch (HttpRequestException hrex)
            {
                this.logger.LogError(hrex, "{instanceId} Failed to acquire", instanceId);
            }

            if (instance != null)
            {
                // The results connection is disposed at the end of this block, after the flush.
                await using (var progress = await this.resultsChannel.ConnectAsync(instance.InstanceId, cancel))
                {
                    try
                    {

                        await this.RunJob(progress, instance, cancel);
                    }
                    catch (Exception ex)
                    {
                        // The logging call is wrapped on its own so a logging failure cannot stop
                        // FailApp from running.
                        try
                        {
                            this.logger.LogError(ex, "Unhandled exception in RunJob.");
                        }
                        catch { }

                        try
                        {
                            await progress.FailApp(new { message = "Unhandled exception in RunJob.", exception = ex.ToDetailedString() });
                        }
                        catch (Exception ex2)
                        {
                            this.logger.LogError(ex2, "Error calling FailApp inside of RunJob while handling a prior exception.");
                        }
                    }

                    // Runs after success and after a handled failure, so pending results are sent
                    // before disposal.
                    await progress.FlushAsync();
                }
            }
            else
            {
                logger.LogWarning($"Could not acquire {instanceId}. Acquire returned null.");
            }
        }

        /// <summary>
        /// Aborts runs that are already cancelled or terminated. Otherwise it resolves the job,
        /// writes the config with API settings, starts the process, waits for it and its output,
        /// then reports the exit code, timeout flag and duration. Errors are logged and rethrown to
        /// AcquireAndRunJob.
        /// </summary>
        private async Task RunJob(ResultsChannel.Connection progress, AcquiredInstance instance, CancellationToken cancel)
        {
            if (instance.IsCancelledOrTerminated)
            {
                logger.LogInformation($"{instance.InstanceId} {instance.JobType} Aborting run because it has been cancelled");
                await progress.Abort();
                return;
            }

            try
            {
                // Get the job from the cache, installing the package if it is missing.
                var job = await this.packageCache.GetJob(instance.PackageId, instance.PackageVersion, instance.JobType);

                // A cache miss falls back to the locked download and install.
                if (job == null)
                {
                    job = await this.DownloadAndInstallPackage(instance, cancel);
                }

                // Passing the instance id makes JobRun write the config into a temp folder named
                // after this instance.
                var runner = new JobRun(job, InsertMelrezoApiConfig(instance.Config, new MelrezoApiConfig
                {
                    Token = apiKey,
                    Uri = apiUrl.ToString(),
                    OrganizationId = node.Organization,
                    EnvironmentId = instance.Environment,
                    InstanceId = instance.InstanceId,
                }), instance.InstanceId, RunJobWithDebug(instance.Config));

                this.logger.LogInformation($"{instance.InstanceId} {job.JobType} Starting");

                var accumulator = new StandardStreamAccumulator(runner, progress);

                Task running;

                try
                {
                    // Not awaited yet. On a new runner, the part of RunAsync before its first real
                    // wait starts the process and sets Pid, so Pid is set by the time StartApp
                    // reads it below.
                    running = runner.RunAsync();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"{instance.InstanceId} {job.JobType} Failed to start");
                    throw;
                }

                await progress.StartApp(runner.Pid);

                logger.LogDebug($"{instance.InstanceId} {instance.JobType} Running");

                // wait for step execution to finish
                await running;

                // wait for accumulator to finish receiving logs
                await accumulator.DisposeAsync();

                // -1 stands for no exit code, which is the case when the process was killed after
                // a timeout.
                logger.LogInformation($"{instance.InstanceId} {instance.JobType} Exited with code {runner.ExitCode ?? -1}");
                await progress.ExitApp(runner.ExitCode ?? -1, runner.TimedOut, (long)runner.RunDuration.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                this.logger?.LogError(ex, $"{instance.InstanceId} Unhandled exception:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Installs a package under its per-package lock and returns the job. After taking the lock
        /// it checks the cache again, because another run may have installed the package while this
        /// one waited. WaitAsync throws if the token is cancelled while waiting. If cancellation is
        /// requested after the lock is taken, the method returns null without installing.
        /// </summary>
        private async Task<LocalJob> DownloadAndInstallPackage(AcquiredInstance instance, CancellationToken cancellationToken)
        {
            LocalJob job = null;
            SemaphoreSlim semaphore = this.packageLock.GetOrAdd(instance.PackageId, s => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync(cancellationToken);

            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    job = await this.packageCache.GetJob(instance.PackageId, instance.PackageVersion, instance.JobType);
                    if (job == null)
                    {
                        logger.LogInformation("Installing package " + instance.PackageId + " " + instance.PackageVersion);
                        var packageStream = await this.api.DownloadPackage(instance.PackageOrg, instance.PackageId, instance.PackageVersion);
                        var package = await this.packageCache.Install(packageStream);
                        // An install that reports an error stops the run with a PackageException
                        // carrying the message.
                        if (package.HasError)
                        {
                            throw new PackageException(package.ErrorMessage);
                        }
                        // The package installed but does not contain the job type, so the run
                        // cannot go on.
                        job = await this.packageCache.GetJob(instance.PackageId, instance.PackageVersion, instance.JobType);
                        if (job == null)
                        {
                            throw new ArgumentException("Could not resolve job type " + instance.PackageId + ", " + instance.PackageVersion + ", " + instance.JobType);
                        }
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }

            return job;
        }

        /// <summary>
        /// Replaces any top-level MelrezoApi property, matched case-insensitively, with the given
        /// settings serialized by ConfigWriter.Serializer. The new property is added at the end
        /// under the name from ToCamelCase. Invalid JSON makes JObject.Parse throw, and RunJob logs
        /// and rethrows that exception.
        /// </summary>
        private string InsertMelrezoApiConfig(string config, MelrezoApiConfig api)
        {
            var configJson = JObject.Parse(config);

            var existingConfig = configJson.Property("MelrezoApi", StringComparison.OrdinalIgnoreCase);
            if (existingConfig != null)
            {
                existingConfig.Remove();
            }

            var settingsConfigJson = JToken.FromObject(api, ConfigWriter.Serializer);
            configJson.Add("MelrezoApi".ToCamelCase(), settingsConfigJson);

            return configJson.ToString();
        }

        /// <summary>
        /// Check for <c>launchDebugger</c> flag in the config
        /// </summary>
        private bool RunJobWithDebug(string config)
        {
            // The service-wide AttachDebugger setting wins over whatever the config says.
            if (AttachDebugger)
            {
                return true;
            }

            try
            {
                // The path is built from the option names run through ToCamelCase. With
                // errorWhenNoMatch false, a missing path gives null, which becomes false.
                bool? attachDebugger = JObject.Parse(config).SelectToken(nameof(MelrezoExecutionOptions.Execution).ToCamelCase() + "." + nameof(MelrezoExecutionOptions.LaunchDebugger).ToCamelCase(), false)?.Value<bool?>();
                return attachDebugger ?? false;
            }
            catch
            {
                // Unparsable JSON, or a value that cannot be read as a bool, counts as no
                // debugging.
                return false;
            }
        }

        /// <summary>
        /// Returns once the loop has ended, which includes waiting for all runs and the disconnect.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            cts.Cancel();
            await this.listenTask;
        }
    }
}
