using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using Microsoft.Extensions.Logging;

namespace ELVIREN.Scrapers.Playwright;

/// <summary>Renders through the browser at Playwright:RemoteURL, moving to the next proxy when a site blocks.</summary>
public class PlaywrightRendererWrapper : AccessBlockedHandler
{
    private readonly IProxyCredentials credentials;
    private readonly bool waitForNetworkIdle;
    private readonly ILogger logger;
    private readonly string remoteURL;

    public PlaywrightRendererWrapper(IProxyCredentials credentials, IList<string> proxies, bool waitForNetworkIdle, ILogger logger, string remoteURL) : base(proxies, logger)
    {
        this.credentials = credentials;
        this.waitForNetworkIdle = waitForNetworkIdle;
        this.logger = logger;
        this.remoteURL = remoteURL;
    }

    /// <summary>
    /// A null proxy gives a renderer with no proxy. Otherwise the shared credentials go with each
    /// proxy, and each renderer makes its own context.
    /// </summary>
    protected override IWebPageRenderer CreateRenderer(string proxy)
    {
        var options = proxy == null ? null : new ProxyOptions { Server = proxy, Username = credentials?.Username, Password = credentials?.Password };
        return new PlaywrightRenderer(options, logger, remoteURL, waitForNetworkIdle);
    }
}
