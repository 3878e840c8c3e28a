using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELVIREN.Scrapers.ShopMonkey;

/// <summary>
/// ShopMonkey's v3 API over the HttpClient it is given: POST /v3/user/login gives a token for the Authorization header;
/// GET /v3/order pages the orders (limit and skip, answered with data and meta.hasMore, meta.total);
/// GET /v3/customer/{id}, /v3/vehicle/{id} and /v3/order/{id}/service each answer with data.
/// </summary>
public class ShopMonkeyClient
{
    private const int PageSize = 100;
    private readonly HttpClient client;
    private readonly ILogger logger;

    public ShopMonkeyClient(HttpClient client, ILogger logger)
    {
        this.client = client;
        this.logger = logger;
    }

    public async Task Login(string email, string password)
    {
        // If the reply lacks data.token, the Bearer header is set with no token.
        var token = (await Send(HttpMethod.Post, "/v3/user/login", new { email, password })).SelectToken("data.token")?.Value<string>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task Logout()
    {
        await Send(HttpMethod.Post, "/v3/user/logout", new { });
        // The header is cleared only after logout succeeds; a failed logout throws and leaves it
        // in place.
        client.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>The order pages, newest first, one by one while meta.hasMore says there are more.</summary>
    public async IAsyncEnumerable<JToken> GetOrders([EnumeratorCancellation] CancellationToken cancellation = default)
    {
        // Skips go 0, 100, 200, and so on. Cancellation is checked only between pages and ends the
        // sequence without an error.
        for (var skip = 0; !cancellation.IsCancellationRequested; skip += PageSize)
        {
            logger.LogDebug("Fetching orders from {Skip}", skip);
            var page = await Send(HttpMethod.Get, $"/v3/order?limit={PageSize}&skip={skip}&sort=-updatedDate");
            yield return page;
            // The page is yielded before hasMore is checked, so the last page is still returned. A
            // missing meta.hasMore counts as no more.
            if (page.SelectToken("meta.hasMore")?.Value<bool>() != true)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Ids are escaped before going into the path.
    /// </summary>
    public Task<JToken> GetCustomer(string id) => Send(HttpMethod.Get, $"/v3/customer/{Uri.EscapeDataString(id)}");

    public Task<JToken> GetVehicle(string id) => Send(HttpMethod.Get, $"/v3/vehicle/{Uri.EscapeDataString(id)}");

    public Task<JToken> GetServices(string orderId) => Send(HttpMethod.Get, $"/v3/order/{Uri.EscapeDataString(orderId)}/service");

    /// <summary>
    /// Paths are relative, so the HttpClient needs a BaseAddress. A non-success status throws, and
    /// the body must parse as JSON.
    /// </summary>
    private async Task<JToken> Send(HttpMethod method, string path, object body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }
}
