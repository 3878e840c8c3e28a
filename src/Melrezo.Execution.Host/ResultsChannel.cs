namespace Melrezo.Execution.Host
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Melrezo.Client;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <summary>Reports what a run does to the Melrezo API: POST api/runs/{instanceId}/events with a list of events.</summary>
    public class ResultsChannel
    {
        private readonly HttpClient http;

        public ResultsChannel(Uri apiUrl, string apiKey)
        {
            http = Api.Create(apiUrl, apiKey);
        }

        /// <summary>
        /// No request is made here; events go out only when a flush runs.
        /// </summary>
        public Task<Connection> ConnectAsync(Guid instanceId, CancellationToken cancellation) => Task.FromResult(new Connection(http, instanceId));

        /// <summary>One run's events; log lines are sent in batches, everything else at once.</summary>
        public class Connection : IAsyncDisposable
        {
            private readonly HttpClient http;
            private readonly Guid instanceId;
            private readonly List<object> pending = [];
            /// <summary>
            /// Only one POST runs at a time, so batches reach the API in the order they were taken
            /// from pending.
            /// </summary>
            private readonly SemaphoreSlim sending = new(1, 1);

            internal Connection(HttpClient http, Guid instanceId)
            {
                this.http = http;
                this.instanceId = instanceId;
            }

            public Task StartApp(int pid) => Send(new { type = "start", pid });

            public async Task Log(string stream, int index, string line)
            {
                bool full;
                lock (pending)
                {
                    pending.Add(new { type = "log", stream, index, line });
                    // Log lines wait until 100 are pending. Any other event flushes them too.
                    full = pending.Count >= 100;
                }
                if (full) await FlushAsync();
            }

            public Task ExitApp(int exitCode, bool timedOut, long durationMilliseconds) => Send(new { type = "exit", exitCode, timedOut, durationMilliseconds });

            public Task FailApp(object error) => Send(new { type = "fail", error });

            public Task Abort() => Send(new { type = "abort" });

            private Task Send(object e)
            {
                // The event is queued behind any pending log lines and sent in the same batch, so
                // logs come before the start, exit or fail event that follows them.
                lock (pending) pending.Add(e);
                return FlushAsync();
            }

            public async Task FlushAsync()
            {
                // The semaphore is taken before the pending list is emptied. Otherwise two flushes
                // could send their batches out of order.
                await sending.WaitAsync();
                try
                {
                    object[] events;
                    lock (pending)
                    {
                        events = [.. pending];
                        pending.Clear();
                    }
                    // Nothing is pending, so no request is made.
                    if (events.Length == 0) return;
                    // A non-success answer throws out of the flush. The batch already taken is not
                    // put back into pending.
                    using var content = new StringContent(JsonConvert.SerializeObject(events), Encoding.UTF8, "application/json");
                    (await Api.Check(await http.PostAsync($"api/runs/{instanceId}/events", content))).Dispose();
                }
                finally
                {
                    sending.Release();
                }
            }

            /// <summary>
            /// Disposing sends whatever is still buffered, such as a last batch of fewer than 100
            /// log lines.
            /// </summary>
            public async ValueTask DisposeAsync() => await FlushAsync();
        }
    }

    /// <summary>What a run's config learns of the API that runs it (its "melrezoApi" section).</summary>
    public class MelrezoApiConfig
    {
        /// <summary>
        /// NodeService fills this with the node's own API key.
        /// </summary>
        public string Token { get; set; }
        public string Uri { get; set; }
        public string OrganizationId { get; set; }
        public string EnvironmentId { get; set; }
        public Guid InstanceId { get; set; }
    }

    /// <summary>A run config's "execution" section: execution.launchDebugger.</summary>
    public class MelrezoExecutionOptions
    {
        /// <summary>
        /// Only the property names are used. Through nameof and ToCamelCase they build the path
        /// "execution.launchDebugger".
        /// </summary>
        public MelrezoExecutionOptions Execution { get; set; }
        public bool LaunchDebugger { get; set; }
    }

    /// <summary>
    /// Serializer writes MelrezoApiConfig as token, uri, organizationId, environmentId and
    /// instanceId.
    /// </summary>
    public static class ConfigWriter
    {
        /// <summary>Writes config sections in camelCase.</summary>
        public static JsonSerializer Serializer { get; } = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Only the first character is lowered: "MelrezoApi" becomes "melrezoApi", and "ABC"
        /// becomes "aBC". Null and empty strings are returned as they are.
        /// </summary>
        public static string ToCamelCase(this string value) =>
            string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }
}
