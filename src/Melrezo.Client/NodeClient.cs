namespace Melrezo.Client
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Melrezo.Client.Models;
    using Newtonsoft.Json;

    public interface INodeClient
    {
        Task<Node> Connect(string nodeName, int pid, string user);
        /// <returns>null when the organization's plan allows no more nodes.</returns>
        Task<Assignment> AssignRuns(string organization, Guid nodeId);
        Task<AcquiredInstance> AcquireInstance(string organization, Guid instanceId);
        Task<Stream> DownloadPackage(string organization, string packageId, string packageVersion);
        Task Disconnect(string organization, Guid nodeId);
    }

    /// <summary>An answer of the Melrezo API that was not a success.</summary>
    public class MelrezoHttpRequestException : HttpRequestException
    {
        /// <summary>
        /// The status is passed to the base exception as HttpStatusCode and also kept as an int, so
        /// catch filters can compare plain numbers such as 401 or 409.
        /// </summary>
        public MelrezoHttpRequestException(int statusCode, string message) : base($"Melrezo API answered {statusCode}: {message}", null, (HttpStatusCode)statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Hides the base class's nullable StatusCode with a plain int that is always set.
        /// </summary>
        public new int StatusCode { get; }
    }

    /// <summary>The API refused the key.</summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The Melrezo API's node calls, with the API key as a bearer token.</summary>
    public class NodeClient : INodeClient
    {
        private readonly HttpClient http;

        public NodeClient(Uri apiUrl, string apiKey)
        {
            http = Api.Create(apiUrl, apiKey);
        }

        public async Task<Node> Connect(string nodeName, int pid, string user)
        {
            // Only Connect turns 401 and 403 into AuthenticationException. The other calls let
            // MelrezoHttpRequestException through, so the poll loop can filter on the status.
            try
            {
                return await Post<Node>("api/nodes/connect", new { name = nodeName, pid, user });
            }
            catch (MelrezoHttpRequestException ex) when (ex.StatusCode is 401 or 403)
            {
                throw new AuthenticationException("The Melrezo API refused the API key.", ex);
            }
        }

        /// <summary>
        /// A 204 answer makes Post return null, which the interface documents as the plan having no
        /// room for this node.
        /// </summary>
        public Task<Assignment> AssignRuns(string organization, Guid nodeId) => Post<Assignment>($"api/{organization}/nodes/{nodeId}/assign", null);

        public Task<AcquiredInstance> AcquireInstance(string organization, Guid instanceId) => Post<AcquiredInstance>($"api/{organization}/instances/{instanceId}/acquire", null);

        public async Task<Stream> DownloadPackage(string organization, string packageId, string packageVersion)
        {
            // The response is not disposed, because the returned stream reads from its content;
            // the caller owns the stream.
            var response = await Api.Check(await http.GetAsync($"api/{organization}/packages/{packageId}/{packageVersion}"));
            return await response.Content.ReadAsStreamAsync();
        }

        public Task Disconnect(string organization, Guid nodeId) => Post<object>($"api/{organization}/nodes/{nodeId}/disconnect", null);

        private async Task<T> Post<T>(string path, object body)
        {
            // A null body is sent as "{}", so every POST carries a JSON object.
            using var content = new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json");
            using var response = await Api.Check(await http.PostAsync(path, content));
            var text = await response.Content.ReadAsStringAsync();
            // A 204 gives default(T), which is null for the model classes; any other success body
            // is deserialized.
            return response.StatusCode == HttpStatusCode.NoContent ? default : JsonConvert.DeserializeObject<T>(text);
        }
    }

    public static class Api
    {
        public static HttpClient Create(Uri apiUrl, string apiKey)
        {
            // Relative paths such as "api/..." resolve against BaseAddress. If the base URL has a
            // path with no trailing slash, that path's last segment is replaced.
            var http = new HttpClient { BaseAddress = apiUrl };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            return http;
        }

        /// <summary>The response when it is a success, else a MelrezoHttpRequestException with its status code.</summary>
        public static async Task<HttpResponseMessage> Check(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The response body becomes the exception message, so the API's error text reaches
                // the logs.
                throw new MelrezoHttpRequestException((int)response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            return response;
        }
    }
}
