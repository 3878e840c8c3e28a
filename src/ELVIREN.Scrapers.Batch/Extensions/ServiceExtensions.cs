/*
 * Registers the batch job's services with dependency injection through five extension methods:
 * social-media scrapers, online SMS scrapers, the VIN decoder, infrastructure and data
 * repositories. Social-media scrapers are keyed scoped registrations built by factory lambdas.
 * Each factory reads proxy credentials from options and a proxy list from ProxyUtils, and
 * browser-driven scrapers also read the Playwright remote URL from configuration. It then hands
 * these to an HttpClient, Playwright or hybrid renderer. The factories run lazily on resolution,
 * so the order in which these methods are called does not matter, but credentials only carry PROXY
 * values when AddInfrastructure has also been applied.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ELVIREN.Scrapers.Batch.Clients;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Contracts.Service;
using ELVIREN.Scrapers.Batch.Data;
using ELVIREN.Scrapers.Batch.Modules;
using ELVIREN.Scrapers.Batch.Service;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using ELVIREN.Scrapers.Core.Utils;

namespace ELVIREN.Scrapers.Batch.Extensions {

    /// <summary>
    /// Every method here mutates and returns the same collection, or returns nothing, so the public
    /// ones can be chained.
    /// </summary>
    public static class ServiceCollectionExtensions {

        /// <summary>
        /// Registers the service and module as scoped, then adds one keyed ISocialMediaScraper per
        /// site. Keys follow the pattern "Scraper.&lt;Site&gt;", and code resolving keyed services
        /// must use the exact same string.
        /// </summary>
        public static IServiceCollection AddSocialMediaScrapers(this IServiceCollection services) {
            services.AddScoped<SocialMediaScraperService>();
            services.AddScoped<SocialMediaScraperModule>();
            AddCarfaxScraper(services);
            AddCarwiseScraper(services);
            AddDealerRaterScraper(services);
            AddGoogleScraper(services);
            AddKukuiScraper(services);
            AddLoc8NearMeScraper(services);
            AddRepairPALScraper(services);
            AddSureCriticScraper(services);
            AddYelpScraper(services);
            return services;
        }

        private static void AddCarfaxScraper(IServiceCollection services) {
            // The factory runs once per scope, on first resolution of this key, so each scope gets
            // a new renderer and a fresh GetProxies call. GetService lets the logger be null,
            // while GetRequiredService throws if IOptions<ProxyCredentials> cannot be resolved.
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Carfax", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Carfax.CarfaxScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();
                // Value is null when Playwright:RemoteURL is absent from configuration, and that
                // null is passed to the renderer as is.
                var remoteURL = sp.GetRequiredService<IConfiguration>().GetSection("Playwright:RemoteURL").Value;

                var renderer = new ELVIREN.Scrapers.Playwright.PlaywrightRendererWrapper(credentials, proxies, false, logger, remoteURL);
                return new ELVIREN.Scrapers.Carfax.CarfaxScraper(renderer, logger);
            });
        }

        private static void AddCarwiseScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Carwise", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Carwise.CarwiseScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();

                // Carwise, DealerRater, Google, Loc8NearMe and RepairPAL all follow this shape: a
                // plain HttpClient renderer built from credentials, proxies and logger, with no
                // extra headers.
                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                return new ELVIREN.Scrapers.Carwise.CarwiseScraper(renderer, logger);
            });
        }

        private static void AddDealerRaterScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.DealerRater", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.DealerRater.DealerRaterScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();

                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                return new ELVIREN.Scrapers.DealerRater.DealerRaterScraper(renderer, logger);
            });
        }

        private static void AddGoogleScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Google", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Google.GoogleScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();

                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                return new ELVIREN.Scrapers.Google.GoogleScraper(renderer, logger);
            });
        }

        private static void AddKukuiScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Kukui", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Kukui.KukuiScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();
                // Kukui needs the remote URL because, unlike the other HttpClient-based sites, it
                // also gets a Playwright renderer.
                var remoteURL = sp.GetRequiredService<IConfiguration>().GetSection("Playwright:RemoteURL").Value;

                var httpClientRenderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                var playwrightClientRenderer = new ELVIREN.Scrapers.Playwright.PlaywrightRendererWrapper(credentials, proxies, false, logger, remoteURL);

                // Both inner renderers share the same credentials, proxy list and logger. The
                // hybrid routes GetResponse through Playwright and RenderHTML through HttpClient.
                var renderer = new HybridClientRenderer(httpClientRenderer, playwrightClientRenderer);
                return new ELVIREN.Scrapers.Kukui.KukuiScraper(renderer, logger);
            });
        }

        private static void AddLoc8NearMeScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Loc8NearMe", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Loc8NearMe.Loc8NearMeScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();

                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                return new ELVIREN.Scrapers.Loc8NearMe.Loc8NearMeScraper(renderer, logger);
            });
        }

        private static void AddRepairPALScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.RepairPAL", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.RepairPAL.RepairPALScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();

                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, logger);
                return new ELVIREN.Scrapers.RepairPAL.RepairPALScraper(renderer, logger);
            });
        }

        private static void AddSureCriticScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.SureCritic", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.SureCritic.SureCriticScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();
                // SureCritic is the only registration that supplies headers at construction. It
                // uses the HttpClientRendererWrapper overload that takes a header sequence, here
                // containing one X-Requested-With: XMLHttpRequest pair.
                IEnumerable<KeyValuePair<string, string>> headers = new Dictionary<string, string> {
                    { "X-Requested-With", "XMLHttpRequest" }
                };

                var renderer = new ELVIREN.Scrapers.HttpClient.HttpClientRendererWrapper(credentials, proxies, headers, logger);
                return new ELVIREN.Scrapers.SureCritic.SureCriticScraper(renderer, logger);
            });
        }

        private static void AddYelpScraper(IServiceCollection services) {
            services.AddKeyedScoped<ISocialMediaScraper>("Scraper.Yelp", (sp, key) => {
                var logger = sp.GetService<ILogger<ELVIREN.Scrapers.Yelp.YelpScraper>>();
                var credentials = sp.GetRequiredService<IOptions<ProxyCredentials>>().Value;
                var proxies = ProxyUtils.GetProxies();
                var remoteURL = sp.GetRequiredService<IConfiguration>().GetSection("Playwright:RemoteURL").Value;

                // Yelp is built the same way as Carfax: a Playwright renderer with the third
                // argument false and the configured remote URL.
                var renderer = new ELVIREN.Scrapers.Playwright.PlaywrightRendererWrapper(credentials, proxies, false, logger, remoteURL);
                return new ELVIREN.Scrapers.Yelp.YelpScraper(renderer, logger);
            });
        }

        /// <summary>
        /// SMS scrapers are registered by type rather than by factory, so the container builds them
        /// through their constructors. Every constructor dependency must therefore be resolvable
        /// from this container, and each key, such as "Scraper.Tekion", maps to exactly one
        /// implementation.
        /// </summary>
        public static IServiceCollection AddOnlineSmsScrapers(this IServiceCollection services) {
            services.AddScoped<OnlineSMSScraperModule>();
            services.AddScoped<OnlineSMSScraperService>();

            services.AddKeyedScoped<IOnlineSMSScraper, ELVIREN.Scrapers.Tekion.TekionScraper>("Scraper.Tekion");
            services.AddKeyedScoped<IOnlineSMSScraper, ELVIREN.Scrapers.AllDataOnline.AllDataOnlineScraper>("Scraper.AllDataOnline");
            services.AddKeyedScoped<IOnlineSMSScraper, ELVIREN.Scrapers.ShopMonkey.ShopMonkeyScraper>("Scraper.ShopMonkey");
            services.AddKeyedScoped<IOnlineSMSScraper, ELVIREN.Scrapers.AutoFluent.AutoFluentScraper>("Scraper.AutoFluent");
            services.AddKeyedScoped<IOnlineSMSScraper, ELVIREN.Scrapers.TireMasterView.TireMasterViewScraper>("Scraper.TireMasterView");

            return services;
        }

        /// <summary>
        /// Module, service and decoder are registered as concrete scoped types, so callers resolve
        /// them by class, not by interface.
        /// </summary>
        public static IServiceCollection AddVinDecoder(this IServiceCollection services) {
            services.AddScoped<VinDecoderModule>();
            services.AddScoped<VinDecoderService>();
            services.AddScoped<VinDecoder>();

            return services;
        }

        public static IServiceCollection AddInfrastructure(this IServiceCollection services) {
            // ProxyCredentials and ProxyOptions both bind the same PROXY section. Each is filled
            // only from the keys that match its own properties.
            services.AddOptions<ProxyCredentials>()
                    .BindConfiguration("PROXY");
            services.AddOptions<ProxyOptions>()
                    .BindConfiguration("PROXY");

            services.AddScoped(sp => {
                // GetService returns null when IConfiguration is not registered, and indexing that
                // null throws here. When the key is missing, the indexer yields null and the
                // FileWriter receives null.
                return new ELVIREN.Scrapers.Batch.Domain.FileWriter(sp.GetService<IConfiguration>()["FolderPath:RootPath"]);
            });

            services.AddOptions<ELVIREN.Scrapers.Batch.Core.Models.RspOptions>()
                    .BindConfiguration("RSP");
            services.AddScoped(sp => {
                // A new HttpClient is created each time a scope first resolves the portal client.
                // new Uri throws if BaseURL is null or not an absolute URI, so a missing
                // RSP:BaseURL fails at resolution rather than at startup.
                var options = sp.GetRequiredService<IOptions<RspOptions>>().Value;
                var httpClient = new System.Net.Http.HttpClient {
                    BaseAddress = new Uri(options.BaseURL)
                };

                return new ELVIREN.Clients.RepairShopPortal.RepairShopPortalClient(httpClient);
            });

            return services;
        }

        public static IServiceCollection AddData(this IServiceCollection services) {
            services.AddOptions<ConnectionStrings>()
                    .BindConfiguration("ConnectionStrings");

            // Exposes the bound ConnectionStrings object directly, so it can be injected without
            // IOptions. The registration is transient, but IOptions<T>.Value hands back the same
            // cached instance each time.
            services.AddTransient(sp => {
                return sp.GetRequiredService<IOptions<ConnectionStrings>>().Value;
            });
            // Each repository is scoped, so all services resolved within one scope share a single
            // instance of each.
            services.AddScoped<ISocialMediaDataRepository, SocialMediaDataRepository>();
            services.AddScoped<IRspUserRepository, RspUserRepository>();
            services.AddScoped<IAutoRepairSmsRepository, AutoRepairSmsRepository>();
            services.AddScoped<IOnlineSMSAccountRepository, OnlineSMSAccountRepository>();
            services.AddScoped<IOnlineSMSDataRepository, OnlineSMSDataRepository>();

            return services;
        }
    }
}
