/*
 * Implements IWebPageRenderer by splitting calls between two wrapped renderers. Navigation that
 * returns a full response and checks the page goes to the Playwright wrapper. Plain HTML
 * rendering, with or without a selector, goes to the HttpClient wrapper.
 */
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Core.Utils;
using ELVIREN.Scrapers.HttpClient;
using ELVIREN.Scrapers.Playwright;

namespace ELVIREN.Scrapers.Batch.Clients {
    public class HybridClientRenderer : IWebPageRenderer {
        private readonly HttpClientRendererWrapper httpClientRenderer;
        private readonly PlaywrightRendererWrapper playwrightClientRenderer;

        public HybridClientRenderer(HttpClientRendererWrapper httpClientRenderer, PlaywrightRendererWrapper playwrightClientRenderer) {
            this.httpClientRenderer = httpClientRenderer;
            this.playwrightClientRenderer = playwrightClientRenderer;
        }

        public ValueTask<IWebPageResponse> GetResponse(string navigateURL, Func<IWebPageResponse, bool> IsCorrectPage) {
            return playwrightClientRenderer.GetResponse(navigateURL, IsCorrectPage);
        }

        public ValueTask<string> RenderHTML(string url) {
            return httpClientRenderer.RenderHTML(url);
        }

        public ValueTask<string> RenderHTML(string url, string selector) {
            return httpClientRenderer.RenderHTML(url, selector);
        }

        /// <summary>
        /// Headers go to both wrappers, so whichever one serves a later call sends the same
        /// headers.
        /// </summary>
        public void SetRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers) {
            playwrightClientRenderer.SetRequestHeaders(headers);
            httpClientRenderer.SetRequestHeaders(headers);
        }
    }
}
