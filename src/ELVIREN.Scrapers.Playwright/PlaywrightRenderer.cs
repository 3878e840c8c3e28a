using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Exceptions;
using ELVIREN.Scrapers.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;

namespace ELVIREN.Scrapers.Playwright;

/// <summary>
/// Renders pages in the browser at the remote URL (a Chromium remote debugging endpoint), in a browser context of its
/// own that goes through the proxy it is given.
/// </summary>
public sealed class PlaywrightRenderer : IWebPageRenderer, IAsyncDisposable, IDisposable
{
    private readonly IProxyOptions proxy;
    private readonly ILogger logger;
    private readonly string remoteURL;
    private readonly bool waitForNetworkIdle;
    /// <summary>
    /// The Playwright driver, browser and context are made on the first page and reused, so all
    /// pages share one context.
    /// </summary>
    private IPlaywright playwright;
    private IBrowser browser;
    private IBrowserContext context;
    private Dictionary<string, string> headers = [];

    public PlaywrightRenderer(IProxyOptions proxy, ILogger logger, string remoteURL, bool waitForNetworkIdle)
    {
        this.proxy = proxy;
        this.logger = logger;
        this.remoteURL = remoteURL;
        this.waitForNetworkIdle = waitForNetworkIdle;
    }

    /// <summary>
    /// The first call connects over CDP and builds the context with the current headers and proxy.
    /// A null proxy or Server means no proxy. Later calls only open a page.
    /// </summary>
    private async Task<IPage> NewPage()
    {
        if (context == null)
        {
            playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            browser = await playwright.Chromium.ConnectOverCDPAsync(remoteURL);
            context = await browser.NewContextAsync(new BrowserNewContextOptions
            {
                IgnoreHTTPSErrors = true,
                ExtraHTTPHeaders = headers,
                Proxy = proxy?.Server == null ? null : new Proxy { Server = proxy.Server, Username = proxy.Username, Password = proxy.Password },
            });
        }
        return await context.NewPageAsync();
    }

    private async Task<string> Render(string url, Func<IPage, Task> ready)
    {
        var page = await NewPage();
        try
        {
            logger?.LogDebug("Rendering {URL}", url);
            // Waits for network idle or the load event, as configured. A main response status of
            // 400 or more throws AccessBlockedException.
            ThrowWhenBlocked(await page.GotoAsync(url, new PageGotoOptions { WaitUntil = waitForNetworkIdle ? WaitUntilState.NetworkIdle : WaitUntilState.Load }));
            await ready(page);
            return await page.ContentAsync();
        }
        finally
        {
            // The page is closed even when the wait or the block check throws; the context stays
            // open.
            await page.CloseAsync();
        }
    }

    private static void ThrowWhenBlocked(IResponse response)
    {
        // A null navigation response is not counted as blocked.
        if (response != null && response.Status >= 400)
        {
            throw new AccessBlockedException();
        }
    }

    public async ValueTask<string> RenderHTML(string url) => await Render(url, _ => Task.CompletedTask);

    public async ValueTask<string> RenderHTML(string url, string selector) => await Render(url, page => page.WaitForSelectorAsync(selector));

    /// <summary>Navigates to the URL and gives the first response of the page's requests that the predicate accepts.</summary>
    public async ValueTask<IWebPageResponse> GetResponse(string navigateURL, Func<IWebPageResponse, bool> IsCorrectPage)
    {
        var page = await NewPage();
        // RunContinuationsAsynchronously keeps awaiting code from running inside the Response
        // event handler.
        var found = new TaskCompletionSource<IWebPageResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        page.Response += async (_, response) =>
        {
            // The predicate sees only status and URL. The body is read for the first match only,
            // and later matches are ignored.
            if (found.Task.IsCompleted || !IsCorrectPage(new WebPageResponse(response.Status, response.Url, "", "", "")))
            {
                return;
            }
            string body;
            // The body read is capped at 10 s. A failure or timeout still gives the response, with
            // an empty body.
            try { body = await response.TextAsync().WaitAsync(TimeSpan.FromSeconds(10)); } catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { body = ""; }
            found.TrySetResult(new WebPageResponse(response.Status, response.Url, "", body, body));
        };
        try
        {
            ThrowWhenBlocked(await page.GotoAsync(navigateURL));
            // Throws TimeoutException when no response matches within 60 s of navigation.
            return await found.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            await page.CloseAsync();
        }
    }

    /// <summary>
    /// The headers apply to the context created later. If the context already exists, they are also
    /// set on it, blocking until done.
    /// </summary>
    public void SetRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers)
    {
        this.headers = new Dictionary<string, string>(headers);
        context?.SetExtraHTTPHeadersAsync(this.headers).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Closes the context and the Playwright driver; the remote browser is not closed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (context != null) await context.CloseAsync();
        playwright?.Dispose();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
