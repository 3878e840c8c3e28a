/*
 * Scrapes reviews for one account, stages the result as a file, and later exports the reviews not
 * already stored while updating the account's status. FetchReviews runs Scrape, writes the
 * returned table and marks the account "completed". Scrape picks the Kukui path when the
 * configured scraper key names it, otherwise it calls the keyed scraper directly. ProcessReviews
 * reads every staged file for the scraper name in name order, exports new rows from the first
 * table, sets the status to "exported" and archives the file. Comparer is built once from the
 * configured compare keys and shared by every validator this instance creates.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Kukui;
using ELVIREN.Scrapers.Kukui.Models;
using System.Data;
using System.Runtime.CompilerServices;

namespace ELVIREN.Scrapers.Batch.Service;

public class SocialMediaScraperService : SocialMediaMapper
{
    #region Private members

    private readonly ISocialMediaDataRepository _dataRepo;
    private readonly ILogger<SocialMediaScraperService> _logger;
    private readonly SocialMediaJobConfigOptions _options;

    protected readonly FileWriter writer;

    // scraper
    private readonly ISocialMediaScraper scraper;

    #endregion Private members

    #region SocialMediaScraperService

    public SocialMediaScraperService(
        FileWriter writer,
        ISocialMediaDataRepository dataRepo,
        ILogger<SocialMediaScraperService> logger,
        IServiceProvider sp,
        SocialMediaJobConfigOptions options
        )
    {
        _dataRepo = dataRepo;
        _logger = logger;
        _options = options;

        this.writer = writer;

        // jobs
        scraper = sp.GetKeyedService<ISocialMediaScraper>(_options.Value.ScraperKey)!;

        // Built from the comma-separated CompareKeys in options; names are not trimmed, so spaces
        // after commas become part of the column names.
        Comparer = new ColumnDataRowComparer(_options.Value.CompareKeys.Split(','));
    }

    #endregion SocialMediaScraperService

    #region Public methods

    public async Task FetchReviews(DataRow drAccount, ExistingDataValidator validator)
    {
        var now = DateTime.Now;
        var accountId = drAccount["AccountId"].ToString()!;
        // The days-since-last-scrape value is read from a Diff column in the account row, not
        // computed here; an empty value is logged as "NA".
        var diff = drAccount["Diff"].ToString()!;
        var url = drAccount["Url"].ToString()!;

        _logger.LogDebug("Fetching reviews for {AccountID}, last scraped: {Diff} days, URL: {URL}",
            accountId,
            (string.IsNullOrEmpty(diff) ? "NA" : diff),
            url
            );

        var table = await Scrape(drAccount, validator);

        writer.WriteToFile(_options.Value.ScraperName, accountId, table, now);
        // Status is set to "completed" once the file is written, before any export; ProcessReviews
        // later moves it to "exported".
        _dataRepo.SetStatus(accountId, "completed");

        _logger.LogDebug("Fetch reviews: {ScrapedCount} reviews found", table.Rows.Count);
    }

    /// <summary>
    /// Virtual, so a derived class can replace the scraping step. Whichever branch runs, the
    /// returned table is renamed to the configured TableName.
    /// </summary>
    public virtual async Task<DataTable> Scrape(DataRow drAccount, ExistingDataValidator validator)
    {
        var url = drAccount["Url"].ToString()!.Trim();

        DataTable table;

        // Exact, case-sensitive match on the configured key; any other key uses the generic
        // GetReviews path.
        if (_options.Value.ScraperKey == "Scraper.Kukui")
        {
            table = await ScrapeKukui(drAccount, validator);
        }
        else
        {
            table = await scraper.GetReviews(url, validator);
        }

        // set the table name before returning
        table.TableName = _options.Value.TableName;

        return table;
    }

    private async Task<DataTable> ScrapeKukui(DataRow drAccount, ExistingDataValidator validator)
    {
        // need additional steps here since this scraper could handle multiple providers, check the url by the database
        var layout = drAccount["Layout"].ToString()!;

        _logger.LogDebug("Using layout: {Layout}", layout);

        // The keyed scraper must be a KukuiScraper when this branch runs, or the cast throws
        // InvalidCastException.
        var kkScraper = (KukuiScraper)scraper;
        DataTable table;
        // The comparison is ordinal and case-sensitive, so only "ZAPI" takes this path; "zapi" or
        // any other value falls through to the automotive scraper.
        if (string.Equals(layout, "ZAPI"))
        {
            // need config
            var customerID = drAccount["AccountId"].ToString()!;
            var configPath = writer.GetConfigPath(_options.Value.ScraperName, customerID);

            // if JSON config doesn't exist it's the first time scraping this url so need to creat it first
            if (!File.Exists(configPath))
            {
                var url = drAccount["Url"].ToString()!;
                // The file is read back on the next lines, so after this call a config must exist
                // at configPath or File.ReadAllText throws.
                await kkScraper.GetZapiInfo(url, configPath, validator);

                _logger.LogDebug("New config loaded");
            }

            // Once created, the config is reused on later runs for this account; reading from the
            // file means GetZapiInfo is called only when the file is missing.
            var config = JsonConvert.DeserializeObject<KukuiInfo>(File.ReadAllText(configPath))!;
            table = await kkScraper.GetZapiReviews(config, validator);
        }
        else
        {
            var url = drAccount["Url"].ToString()!;
            table = await kkScraper.GetAutomotiveReviews(url, validator);
        }

        table.TableName = _options.Value.TableName;

        return table;
    }

    public void ProcessReviews
    (
        DataRow drAccount,
        ExistingDataValidator validator
        )
    {
        var accountId = drAccount["AccountId"].ToString()!;
        var diff = drAccount["Diff"].ToString()!;

        _logger.LogDebug("Processing reviews for {AccountID}, last scraped: {Diff} days", accountId, diff);

        ///  by now the file should have been populated
        /// iterate through the files one by one
        var dir = writer.GetWorkingDirectory(_options.Value.ScraperName, accountId);

        // Matches every file staged under this scraper name in the account's working directory and
        // sorts them by name.
        var files = Directory.GetFiles(dir, _options.Value.ScraperName + "_*")
                             .OrderBy(x => x)
                                .ToArray();

        if (files.Length == 0) { return; }

        foreach (var fileName in files)
        {
            var ds = new DataSet();
            ds.ReadXml(fileName);

            // An empty file still marks the account "completed" and is archived, so it is not read
            // again.
            if (ds.Tables.Count == 0)
            {
                _dataRepo.SetStatus(accountId, "completed");
                writer.ArchiveFile(_options.Value.ScraperName, accountId, fileName);
            }
            else
            {
                // Only the first table of each file is exported; any further tables are ignored.
                var live = ds.Tables[0];

                _logger.LogDebug("Exporting reviews for {AccountId}", accountId);

                Export(live, drAccount, validator);
                writer.ArchiveFile(_options.Value.ScraperName, accountId, fileName);
            }
        }
    }

    private void Export
    (
        DataTable live,
        DataRow drAccount,
        ExistingDataValidator validator
        )
    {
        var accountId = drAccount["AccountId"].ToString()!;
        var unique = GetUniqueData(live, drAccount, validator);

        _dataRepo.ExportData(unique);
        // The status becomes "exported" after each file's export, even when no new rows were
        // found.
        _dataRepo.SetStatus(accountId, "exported");

        _logger.LogInformation("Export reviews: {NewReivew} new reviews exported", unique.Rows.Count);
    }

    private DataTable GetUniqueData(DataTable live, DataRow drAccount, ExistingDataValidator validator)
    {
        var uniqueData = validator.GetSchema();

        int matchCount = 0;
        // One timestamp is taken per call and passed to every row, so all rows in a batch carry
        // the same mapped time.
        var now = DateTime.Now;

        // iterate through each rows
        foreach (DataRow liveRow in live.Rows)
        {
            var expRow = uniqueData.NewRow();

            // populate the row with scraped data
            StraightMap(liveRow, expRow);

            // populate the row with data from the job data
            MapAccountDetails(drAccount, expRow, now);

            // check the existing data using the validator
            bool hasMatch = validator.Contains(expRow);

            // add the row if it has no matches
            if (hasMatch)
            {
                matchCount++;
            }
            else
            {
                uniqueData.Rows.Add(expRow);
            }
        }

        if (matchCount > 0)
        {
            _logger.LogDebug("{MatchFound} existing match found", matchCount);
        }
        return uniqueData;
    }

    public virtual ColumnDataRowComparer Comparer { get; }

    public ExistingDataValidator GetExistingDataValidator(string accountId)
    {
        // The account's existing reviews are queried only when the validator first needs them.
        var lazyData = new Lazy<DataTable>(() => _dataRepo.GetData(accountId));

        var dataValidator = new ExistingDataValidator(true, Comparer, lazyData, _logger);
        return dataValidator;
    }

    #endregion Public methods
}
