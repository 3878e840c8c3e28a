/*
 * Unit checks for the shared scraper helpers and for the renderers that move between proxies. The
 * first test passes text, dates, ratings and counts through the ReviewUtils methods and checks the
 * exact strings and numbers they return. The second test drives an AccessBlockedHandler subclass
 * whose renderers are in-memory fakes: each fake records which proxy served a call and throws
 * AccessBlockedException for the proxies marked as blocked. The third test points
 * HttpClientRendererWrapper at two local web servers and counts the requests each one received.
 */
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Exceptions;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Core.Utils;

namespace ELVIREN.Tests;

public class CoreTests
{
    [Fact]
    public void ReviewUtils_formats_what_the_scrapers_read()
    {
        Assert.Equal("", ((string)null).FormatText());
        Assert.Equal("Tom & Jerry", " Tom &amp; Jerry \n".FormatText());
        Assert.Equal("a b c", "a \n  b\tc ".RemoveMultipleSpace());
        Assert.Equal("2024-01-05", "January 5, 2024".FormatDate());
        // A relative date string that cannot be read as a calendar date comes back unchanged
        // instead of failing.
        Assert.Equal("a week ago", "a week ago".FormatDate());
        // "4.0" comes back as "4", so a zero fraction is dropped from the rating text.
        Assert.Equal("4", ReviewUtils.FormatRatings("Rated 4.0 out of 5,"));
        Assert.Equal("4.5", ReviewUtils.FormatRatings("Star rating: 4.5 out of 5", "Star rating: ([\\d\\.]+) out of [\\d\\.]+"));
        // When the pattern does not match, the result is an empty string rather than an exception.
        Assert.Equal("", ReviewUtils.FormatRatings("no stars", "([\\d\\.]+) star rating"));
        Assert.Equal("1234", ReviewUtils.FormatTotalReviews("1,234 reviews"));
        Assert.Equal(0, ReviewUtils.ParseInteger("none"));
    }

    /// <summary>
    /// Every RenderHTML call appends its proxy to the shared log before it decides whether to
    /// throw, so blocked attempts show up in the log too. The result has the form
    /// "proxy:headerValues", which lets a test see both which proxy answered and that the headers
    /// reached that proxy's renderer.
    /// </summary>
    private class Fake(string proxy, bool blocked, List<string> log) : IWebPageRenderer
    {
        private IEnumerable<KeyValuePair<string, string>> headers = [];
        public ValueTask<IWebPageResponse> GetResponse(string url, Func<IWebPageResponse, bool> isCorrectPage) => throw new NotSupportedException();
        public ValueTask<string> RenderHTML(string url, string selector) => RenderHTML(url);
        public void SetRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers) => this.headers = headers;
        public ValueTask<string> RenderHTML(string url)
        {
            log.Add(proxy);
            if (blocked) throw new AccessBlockedException();
            return ValueTask.FromResult(proxy + ":" + string.Join(",", headers.Select(h => h.Value)));
        }
    }

    /// <summary>
    /// CreateRenderer is the hook that the base handler calls for each proxy. A null proxy is
    /// logged and returned as "direct", and blocked.Contains(null) is false, so that renderer never
    /// blocks.
    /// </summary>
    private class Rotating(IList<string> proxies, params string[] blocked) : AccessBlockedHandler(proxies, null)
    {
        public List<string> Log { get; } = [];
        protected override IWebPageRenderer CreateRenderer(string proxy) => new Fake(proxy ?? "direct", blocked.Contains(proxy), Log);
    }

    [Fact]
    public async Task AccessBlockedHandler_moves_to_the_next_proxy_keeping_headers_and_fails_when_all_block()
    {
        var handler = new Rotating(["p1", "p2", "p3"], "p1");
        handler.SetRequestHeaders([new("zw-client", "c1")]);
        Assert.Equal("p2:c1", await handler.RenderHTML("http://x/"));
        Assert.Equal("p2:c1", await handler.RenderHTML("http://x/", "//div"));
        // The first call tries p1, is blocked and moves on to p2. The second call goes straight to
        // p2, so the handler keeps the proxy that worked instead of starting again at p1. The
        // header set before the switch still reaches p2.
        Assert.Equal(["p1", "p2", "p2"], handler.Log);

        // With an empty proxy list the handler still renders through one renderer with a null
        // proxy. No headers were set, so nothing follows the colon.
        Assert.Equal("direct:", await new Rotating([]).RenderHTML("http://x/"));
        // When every proxy in the list blocks, AccessBlockedException reaches the caller.
        await Assert.ThrowsAsync<AccessBlockedException>(() => new Rotating(["p1", "p2"], "p1", "p2").RenderHTML("http://x/").AsTask());
    }

    [Fact]
    public async Task HttpClientRendererWrapper_moves_to_the_next_proxy_when_the_first_is_blocked()
    {
        using var blocked = new WebStandIn("GET http://reviews.test/page page.html 403", new Dictionary<string, string> { ["page.html"] = "blocked" });
        using var open = new WebStandIn("GET http://reviews.test/page page.html", new Dictionary<string, string> { ["page.html"] = "<p>reviews</p>" });
        var renderer = new Scrapers.HttpClient.HttpClientRendererWrapper(new ProxyCredentials(), [blocked.Url, open.Url], Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

        Assert.Equal("<p>reviews</p>", await renderer.RenderHTML("http://reviews.test/page"));
        Assert.Equal("<p>reviews</p>", await renderer.RenderHTML("http://reviews.test/page"));
        // One request to the first server and two to the second show that the second call goes
        // directly to the proxy that worked.
        Assert.Single(blocked.Requests);
        Assert.Equal(2, open.Requests.Length);
    }
}
