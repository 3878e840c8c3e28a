/*
 * Fetches scraped data for one account and table, stages each yielded batch as a numbered file in
 * the account's working directory, and later loads those files into the repository. FetchData
 * streams DataSets from the keyed scraper, writes each one with a zero-padded batch suffix, and
 * records the fetch time. ProcessReviews reads the staged files back in name order and
 * deduplicates only the parent table through its validator. It then writes every table through the
 * repository, archives each file and records the time again. GetExistingDataValidator builds the
 * validators, whose existing rows load only on first use. The staged files are the only hand-off
 * between the fetch and process steps.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;

namespace ELVIREN.Scrapers.Batch.Service;

/// <summary>
/// StraightMap and MapAccountDetails, called below but not defined in this class, are used to shape
/// rows before deduplication.
/// </summary>
public class OnlineSMSScraperService : OnlineSMSMapper
{
    #region Private members

    private readonly IOnlineSMSDataRepository _dataRepo;
    private readonly ILogger<OnlineSMSScraperService> _logger;
    private readonly OnlineSMSJobConfigOptions _options;

    protected readonly FileWriter writer;

    // scraper
    private readonly IOnlineSMSScraper scraper;

    #endregion Private members

    #region OnlineSMSScraperService

    public OnlineSMSScraperService(
        FileWriter writer,
        IOnlineSMSDataRepository dataRepo,
        ILogger<OnlineSMSScraperService> logger,
        IServiceProvider sp,
        OnlineSMSJobConfigOptions options
        )
    {
        _dataRepo = dataRepo;
        _logger = logger;
        _options = options;

        this.writer = writer;

        // jobs
        scraper = sp.GetKeyedService<IOnlineSMSScraper>(_options.Value.ScraperKey)!;
    }

    #endregion OnlineSMSScraperService

    #region Public methods

    public async Task FetchData(
        DataRow drAccount,
        CompareDetails details,
        IDictionary<string, IExistingDataValidator> validators
        )
    {
        var customerId = drAccount["CustomerID"].ToString()!;
        string tableName = details.TableName;

        var now = DateTime.Now;
        var lastUpdated = _dataRepo.GetLastUpdated(customerId, details.TableName);
        // lastUpdated is nullable, so diff is null when no earlier run is recorded and is logged
        // as "NA"; 36 hours since the last run logs "1.50".
        var diff = (now - lastUpdated)?.TotalDays.ToString("0.00");

        _logger.LogDebug("Fetching reviews for {CustomerID}, last scraped: {Diff} days, TableName: {TableName}",
            customerId,
            string.IsNullOrEmpty(diff) ? "NA" : diff, tableName
            );

        // schema must be applied correctly - since not all websites return all the neccessary fields
        // IMPOTANT: reterive all the schema first since order matters
        var schema = _dataRepo.GetSchema(details.GetTables());

        int scraped = 0;

        int i = 0;

        var param = new OnlineScraperParams
        {
            Account = drAccount,
            ParentTableName = details.TableName,
            Schema = schema,
            Validators = validators
        };
        await foreach (var data in scraper.GetData(param))
        {
            // The counter is incremented before the write, so batches are numbered from 1; the
            // "0000" format gives "_0001" to "_0010", which keeps name order equal to batch order
            // when ProcessReviews sorts the files.
            i++;

            // store the result as child
            writer.WriteToFile(_options.Value.AppName, customerId, tableName + $"_{i:0000}", data, now);
            // Only rows of the parent table are counted; the dictionary indexer needs that table
            // in every DataSet, and any other tables in the set add nothing to the count.
            scraped += data.Tables[details.TableName]!.Rows.Count;
        }

        // Written after the stream is fully consumed, so an exception thrown during scraping
        // leaves the previous timestamp in place.
        _dataRepo.SetLastUpdated(customerId, tableName, now);

        _logger.LogDebug("[{TableName}]: {ScrapedCount} rows found", tableName, scraped);
    }

    public void ProcessReviews
    (
        DataRow drAccount,
        CompareDetails item,
        Dictionary<string, IExistingDataValidator> validators
        )
    {
        var now = DateTime.Now;
        var customerId = drAccount["CustomerID"].ToString()!;

        _logger.LogDebug("Processing rows for {AccountID} from {TableName}", customerId, item.TableName);

        var dir = writer.GetWorkingDirectory(_options.Value.AppName, customerId);

        var compareTableName = item.TableName;

        // Matches the staged files by their app-name and table-name prefix; sorting by name
        // processes zero-padded batches in the order they were written.
        var files = Directory.GetFiles(dir, _options.Value.AppName + "_" + compareTableName + "*")
                    .OrderBy(x => x)
                    .ToArray();

        // With no staged files the method returns before SetLastUpdated, so the timestamp stays
        // unchanged.
        if (files.Length == 0) { return; }

        foreach (var fileName in files)
        {
            var ds = new DataSet();
            ds.ReadXml(fileName);

            // A file that holds no tables is archived without any export.
            if (ds.Tables.Count == 0)
            {
                writer.ArchiveFile(_options.Value.AppName, customerId, fileName);
            }
            else
            {
                foreach (DataTable live in ds.Tables)
                {
                    _logger.LogDebug("Exporting data for {AccountId} to {TableName}", customerId, compareTableName);

                    var scraped = live;

                    // Only the parent table is filtered against existing data; every other table
                    // in the file is written unchanged. validators must contain the parent table
                    // name, otherwise the indexer throws.
                    if (live.TableName == item.TableName)
                    {
                        var validator = validators[item.TableName];
                        scraped = GetUniqueData(live, drAccount, validator);
                    }

                    // The destination comes from the table name in the file, while for the parent
                    // table the rows written are the filtered copy in the validator's schema.
                    _dataRepo.PutData(live.TableName, scraped);

                    _logger.LogInformation("Export rows: {NewRows} new rows exported for {TableName}", scraped.Rows.Count, compareTableName);
                }

                // The file is archived only after all its tables are written, so an exception
                // during export leaves it staged for the next run.
                writer.ArchiveFile(_options.Value.AppName, customerId, fileName);
            }
        }

        _dataRepo.SetLastUpdated(customerId, compareTableName, now);
    }

    /// <summary>
    /// Builds every candidate row in the validator's schema, filling it first from the scraped row
    /// and then from the account row; the row is added only when the validator finds no existing
    /// match, and matched rows are dropped.
    /// </summary>
    private DataTable GetUniqueData(DataTable live, DataRow drAccount, IExistingDataValidator validator)
    {
        var uniqueData = validator.GetSchema();

        int matchCount = 0;

        // iterate through each rows
        foreach (DataRow liveRow in live.Rows)
        {
            var expRow = uniqueData.NewRow();

            // populate the row with scraped data
            StraightMap(liveRow, expRow);

            // populate the row with data from the job data
            MapAccountDetails(drAccount, expRow);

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
            _logger.LogDebug("{MatchFound}/{Total} existing match found", matchCount, live.Rows.Count);
        }
        return uniqueData;
    }

    public ExistingDataValidator GetExistingDataValidator(string accountId, string tableName, string compareKeys)
    {
        // Key names are split on commas with no trimming: "Id,Date" gives ["Id","Date"], while
        // "Id, Date" keeps the leading space in " Date".
        var comparer = new ColumnDataRowComparer(compareKeys.Split(','));

        // Lazy defers the repository query until the validator first reads the existing data;
        // validators that are never used never query.
        var lazyData = new Lazy<DataTable>(() => _dataRepo.GetData(accountId, tableName));

        var dataValidator = new ExistingDataValidator(true, comparer, lazyData, _logger);

        return dataValidator;
    }

    #endregion Public methods
}
