/*
 * Fetches web pages over plain HTTP for the IWebPageRenderer contract, optionally through a proxy
 * with credentials. The constructor builds one shared HttpClient with default headers, plus a
 * retry pipeline that retries only 429 responses, up to 10 times, with exponential jittered delays
 * starting at 5 seconds and capped at 60. Both RenderHTML overloads run ExecuteGetAsync through
 * that pipeline; ExecuteGetAsync applies the per-request headers last stored by SetRequestHeaders.
 * A 429 that outlasts the retries, or any other non-success status, ends as
 * AccessBlockedException. GetResponse skips the pipeline and the per-request headers and returns
 * whatever status and body arrive.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Exceptions;
using ELVIREN.Scrapers.Core.Models;
using System.Net;
using System.Net.Http;
using PredicateBuilder = Polly.PredicateBuilder;

namespace ELVIREN.Scrapers.HttpClient
{
    public class HttpClientRenderer : IWebPageRenderer
    {
        private const int MAX_RETRY = 10;
        private readonly System.Net.Http.HttpClient client;
        private readonly ResiliencePipeline<HttpResponseMessage> resilencePipeline;
        private readonly ILogger logger;

        /// <summary>
        /// Read again by every ExecuteGetAsync call, so a SetRequestHeaders call affects all later
        /// RenderHTML requests.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> requestHeaders = Array.Empty<KeyValuePair<string, string>>();

        public HttpClientRenderer(IProxyOptions proxyOptions, ILogger logger) :
            this(proxyOptions, Array.Empty<KeyValuePair<string, string>>(), logger)
        { }

        public HttpClientRenderer(IProxyOptions proxyOptions, IEnumerable<KeyValuePair<string, string>> headers, ILogger logger)
        {
            this.logger = logger;
            // Only 429 results are retried, because the predicate handles results and no
            // exceptions. Network errors and the AccessBlockedException from ExecuteGetAsync pass
            // straight through without a retry.
            resilencePipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
                .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
                {
                    BackoffType = DelayBackoffType.Exponential,
                    Delay = TimeSpan.FromSeconds(5),
                    MaxDelay = TimeSpan.FromSeconds(60),
                    UseJitter = true,
                    MaxRetryAttempts = MAX_RETRY,
                    OnRetry = args =>
                    {
                        this.logger.LogDebug("Retry {Attempt}/{MAX_RETRY} after {Delay}",
                            args.AttemptNumber,
                            MAX_RETRY,
                            args.RetryDelay);
                        // Returns an already completed ValueTask, so logging adds no delay to the
                        // retry.
                        return default;
                    },
                    ShouldHandle = new Polly.PredicateBuilder<HttpResponseMessage>()
                        .HandleResult(result => result.StatusCode == HttpStatusCode.TooManyRequests)
                })
                .Build();

            client = CreateHttpClient(proxyOptions, headers);
        }

        /// <summary>
        /// Executes HTTP GET and returns status code and HTML content.
        /// </summary>
        /// <param name="navigateURL">The URL to fetch.</param>
        /// <param name="IsCorrectPage">Delegate predicate func - This function will be called with both Exception message and page content and should return TRUE if the returned values are correct.
        /// </param>
        /// <returns>Page response with HTTP status code and HTML content.</returns>
        public async ValueTask<IWebPageResponse> GetResponse(string navigateURL, Func<IWebPageResponse, bool> IsCorrectPage)
        {
            // Runs without the retry pipeline and without the per-request headers. Only the
            // constructor's default headers go out, and a 4xx or 5xx status is passed back rather
            // than thrown.
            var response = await client.GetAsync(navigateURL);
            var html = await response.Content.ReadAsStringAsync();

            // We can explicitly build HTML/Body to simulate the ChromiumNavigator
            var webPageResponse = new WebPageResponse((int)(response.StatusCode), navigateURL, "", html, html);
            return webPageResponse;
        }

        public async ValueTask<string> RenderHTML(string url)
        {
            // Once the retries run out, the pipeline hands back the last 429 response instead of
            // throwing, so this check turns it into an exception.
            var response = await resilencePipeline.ExecuteAsync(ct => ExecuteGetAsync(url), CancellationToken.None);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new AccessBlockedException();
            }
            return await response.Content.ReadAsStringAsync();
        }

        public async ValueTask<string> RenderHTML(string url, string selector)
        {
            var response = await resilencePipeline.ExecuteAsync(ct => ExecuteGetAsync(url), CancellationToken.None);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new AccessBlockedException();
            }
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Sets custom HTTP request headers applied to subsequent GET calls.
        /// </summary>
        /// <param name="headers">Header name-value pairs.</param>
        public void SetRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers)
        {
            // Null clears the per-request headers. The enumerable is walked again on each request,
            // so a lazy sequence is evaluated once per attempt.
            this.requestHeaders = headers ?? Array.Empty<KeyValuePair<string, string>>();
        }

        private async ValueTask<HttpResponseMessage> ExecuteGetAsync(string url)
        {
            // A fresh message is built on each attempt because HttpClient will not send the same
            // HttpRequestMessage twice.
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in requestHeaders)
            {
                // The two ELVIREN_ keys are consumed here and never sent as headers. For example,
                // ELVIREN_Method with the value GET does not match this branch and is added as an
                // ordinary header.
                if (header.Key == "ELVIREN_Method" && header.Value == "POST")
                {
                    request.Method = HttpMethod.Post;
                }
                else if (header.Key == "ELVIREN_Body")
                {
                    // If the list holds several ELVIREN_Body pairs, each one replaces the content
                    // set before it, so only the last body is sent.
                    request.Content = new StringContent(header.Value, Encoding.UTF8, "application/json");
                }
                else
                {
                    // HttpRequestHeaders.Add validates the name and throws for content headers
                    // such as Content-Type.
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            var content = await client.SendAsync(request);

            // A 429 goes back to the pipeline so it can retry. Every other non-success status
            // throws, and the pipeline does not retry exceptions.
            if (content.IsSuccessStatusCode)
            {
                return content;
            }

            if (content.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return content;
            }

            throw new AccessBlockedException();
        }

        private static System.Net.Http.HttpClient CreateHttpClient(IProxyOptions proxyOptions, IEnumerable<KeyValuePair<string, string>> headers)
        {
            System.Net.Http.HttpClient httpClient;
            // Without proxy options, the client uses the default handler.
            if (proxyOptions is null)
            {
                httpClient = new System.Net.Http.HttpClient();
            }
            else
            {
                var httpClientHandler = new HttpClientHandler
                {
                    Proxy = new System.Net.WebProxy(proxyOptions.Server)
                    {
                        Credentials = new NetworkCredential
                        {
                            UserName = proxyOptions.Username,
                            Password = proxyOptions.Password,
                        }
                    }
                };
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            // These headers become defaults on every request, including GetResponse. Per-request
            // headers are added on top of them.
            foreach (var header in headers)
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
            return httpClient;
        }
    }
}
