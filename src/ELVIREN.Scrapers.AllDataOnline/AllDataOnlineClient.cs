/*
 * Wraps a shop-management web service behind a RestSharp client that every request sends through
 * the configured proxy. LoginAsync posts the credentials and then swaps in a new client that sends
 * the returned session cookies, so it must run before any other call. After that, document lists
 * and per-document detail JSON are fetched through a shared retry pipeline, and details are cached
 * by id for the life of the instance. LogoutAsync disposes the client and clears it, so any later
 * call needs a fresh login.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using ELVIREN.Scrapers.AllDataOnline.Models;
using ELVIREN.Scrapers.AllDataOnline.Utils;
using ELVIREN.Scrapers.Core.Contract;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Serializers.NewtonsoftJson;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.AllDataOnline;

public class AllDataOnlineClient
{
    private ILogger _logger;
    private readonly IProxyOptions proxy;
    /// <summary>
    /// Document id to raw detail JSON; entries are never removed, so every lookup of an id after
    /// the first one in this instance is served without a request.
    /// </summary>
    private readonly Dictionary<long, string> _detailsCache;

    /// <summary>
    /// Retries every response that RestSharp does not mark successful, whether from an error status
    /// or a transport failure, with exponential jittered delays starting at 10 seconds, for the
    /// library's default number of attempts. If every attempt fails, the last failed response is
    /// returned and callers turn it into an exception with ThrowIfError.
    /// </summary>
    private readonly ResiliencePipeline<RestResponse> _pipeline;

    public AllDataOnlineClient(ILogger logger, IProxyOptions proxyCred)
    {
        _logger = logger;
        proxy = proxyCred;
        _detailsCache = new Dictionary<long, string>();
        // configure resilience pipeline
        _pipeline = new ResiliencePipelineBuilder<RestResponse>()
            .AddRetry(new RetryStrategyOptions<RestResponse>
            {
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                Delay = TimeSpan.FromSeconds(10),
                ShouldHandle = new PredicateBuilder<RestResponse>().HandleResult(result => !result.IsSuccessful),
                OnRetry = result =>
                {
                    _logger.LogWarning("Retry {RetryCount} due to {StatusCode} after {Delay}", result.AttemptNumber,
                        result.Outcome.Result.StatusCode, result.RetryDelay);
                    // Returning a default ValueTask completes the callback synchronously, because
                    // it only logs.
                    return default;
                }
            })
            .Build();
    }

    /// <summary>
    /// Null until LoginAsync runs and null again after LogoutAsync.
    /// </summary>
    public RestSharp.RestClient Client { get; private set; }

    public async Task LoginAsync(string url, string username, string password, CancellationToken ct)
    {
        _logger.LogDebug("Logging in");
        // The login client has no authenticator; the session exists only as cookies on the
        // response.
        Client = CreateRestClient(url);
        var request = new RestRequest("/ADAG/sso/login", Method.Post).AddJsonBody(new { username, password });
        var response = await Client.ExecutePostAsync(request, ct);

        if (!response.IsSuccessful)
        {
            throw new AuthenticationException(response.Content);
        }

        // The login response's cookies are wrapped so that every request from the replacement
        // client sends them; the login client is disposed before the field is overwritten.
        var authen = new CookieAuthenticator(response.Cookies);
        Client.Dispose();
        Client = CreateRestClient(url, authen);
    }

    /// <summary>
    /// The second WebProxy argument bypasses the proxy for local addresses; only JSON responses are
    /// accepted. This overload never sets an authenticator.
    /// </summary>
    public RestClient CreateRestClient(string url, bool followRedirect = true)
    {
        var client = new RestClient(new RestClientOptions(url)
        {
            FollowRedirects = followRedirect,
            Proxy = new WebProxy(proxy.Server, true)
            {
                Credentials = new NetworkCredential(proxy.Username, proxy.Password)
            }
        }, configureSerialization: s => s.UseNewtonsoftJson());

        client.AcceptedContentTypes = ["application/json"];
        return client;
    }

    /// <summary>
    /// Unlike the other overload, FollowRedirects keeps the RestClientOptions default.
    /// </summary>
    public RestClient CreateRestClient(string url, IAuthenticator authenticator)
    {
        var options = new RestClientOptions(url)
        {
            Authenticator = authenticator,
            Proxy = new WebProxy(proxy.Server, true)
            {
                Credentials = new NetworkCredential(proxy.Username, proxy.Password)
            }
        };

        var client = new RestClient(options, configureSerialization: s => s.UseNewtonsoftJson());

        client.AcceptedContentTypes = ["application/json"];
        return client;
    }

    /// <summary>
    /// Sends a single request outside the retry pipeline and only logs the response body without
    /// checking its status.
    /// </summary>
    public async Task LogoutAsync()
    {
        _logger.LogDebug("Logging out");
        var request = new RestRequest("/ADAG/sso/logout");
        var response = await Client.ExecuteGetAsync(request);
        _logger.LogDebug(response.Content);
        Client.Dispose();
        Client = null;
    }

    /// <summary>
    /// The page defaults to 0 for the first request, and callers take later page numbers from the
    /// response's pagination block. Every status flag is set to true so documents of all kinds and
    /// states are listed. The sort value is already percent-encoded, so encoding is turned off to
    /// avoid encoding it twice.
    /// </summary>
    public async Task<string> GetRepairOrdersAsync(int page = 0)
    {
        _logger.LogDebug("Getting repair orders");
        var request = new RestRequest("/ADAG/shopmgr/documents")
            .AddQueryParameter("page", page)
            .AddQueryParameter("draft", true)
            .AddQueryParameter("estimate", true)
            .AddQueryParameter("repairOrder", true)
            .AddQueryParameter("invoice", true)
            .AddQueryParameter("open", true)
            .AddQueryParameter("voided", true)
            .AddQueryParameter("inProgress", true)
            .AddQueryParameter("notStarted", true)
            .AddQueryParameter("onHold", true)
            .AddQueryParameter("complete", true)
            .AddQueryParameter("sort", "update%20date%20desc", false);
        // ThrowIfError throws when the response is still a failure after all retries; otherwise
        // the raw JSON string is returned.
        return (await _pipeline.ExecuteAsync(async ct => await Client.ExecuteGetAsync(request, ct)))
            .ThrowIfError().Content;
    }

    public async Task<string> GetRepairOrderDetailsAsync(long id)
    {
        _logger.LogDebug("Getting repair orders detail for {id}", id);

        // The cache is checked first, so a cached detail is never fetched again, even if it has
        // changed on the server.
        if (_detailsCache.TryGetValue(id, out var existing))
        {
            return existing;
        }

        var request = new RestRequest($"/ADAG/shopmgr/documents/{id}");
        var response = await _pipeline.ExecuteAsync(async ct => await Client.ExecuteGetAsync(request, ct));
        response.ThrowIfError();
        // The cache is written only after ThrowIfError passes, so failed responses are never
        // cached.
        _detailsCache[id] = response.Content;

        return response.Content;
    }
}
