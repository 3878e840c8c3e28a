/*
 * Backs a social media scraping job across two connections. GetCustomers picks accounts on
 * V2Reports, GetData reads and ExportData bulk writes the configured table on CSI03, and SetStatus
 * writes an account's status and scrape time back on V2Reports. Every method takes the site and
 * table from the job config captured at construction, so one instance serves a single scraper.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Batch.Core.Contracts;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Data.Builders;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Data;

public class SocialMediaDataRepository : ISocialMediaDataRepository
{
    private ConnectionStrings _connStrings;
    private ILogger<SocialMediaDataRepository> logger;
    private readonly ISocialMediaJobConfig options;

    public SocialMediaDataRepository(SocialMediaJobConfigOptions jobConfig, ConnectionStrings connectionStrings, ILogger<SocialMediaDataRepository> logger)
    {
        _connStrings = connectionStrings;
        this.logger = logger;
        this.options = jobConfig.Value;
    }

    public DataTable GetCustomers()
    {
        logger.LogDebug("Fetching customers for {Scraper}", options.ScraperName);

        var builder = new SocialMediaQueryStringBuilder(options.ScraperName, options.BatchSize);
        builder.FilterCustomer(options.CustomerList, true);
        // Lookback runs after FilterCustomer so that an including customer list turns it off.
        builder.Lookback(options.LookbackDays);
        var qry_AutoRepairSMS_getCustomers = builder.Build();

        using var sda_AutoRepairSMS = new SqlDataAdapter(qry_AutoRepairSMS_getCustomers, _connStrings.V2ReportsConnectionString);
        // The builder writes @ScraperName into the text without registering it, so it is bound
        // here before the builder's own parameters.
        sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue("@ScraperName", options.ScraperName);
        foreach (var parameter in builder.Parameters)
        {
            sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue(parameter.Key, parameter.Value);
        }

        DataTable dt = new DataTable();
        sda_AutoRepairSMS.Fill(dt);

        logger.LogDebug("{Count} accounts found for {Scraper}", dt.Rows.Count, options.ScraperName);
        return dt;
    }

    public DataTable GetData(string accountId)
    {
        // A table name can't be a SQL parameter, so TableName from config goes into the text
        // directly while the account id stays bound.
        var sql = $"SELECT * FROM {options.TableName} WHERE AccountID=@AccountID";
        using var sda_AutoRepairSMS = new SqlDataAdapter(sql, _connStrings.CSI03ConnectionString);
        sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue("@AccountID", accountId ?? string.Empty);
        DataTable dt = new DataTable();
        sda_AutoRepairSMS.Fill(dt);
        logger.LogInformation("{Count} rows found for {CustomerID} from {Table}", dt.Rows.Count, accountId, options.TableName);
        return dt;
    }

    public int ExportData(DataTable table)
    {
        logger.LogDebug("Exporting {Count} rows for {Table}", table.Rows.Count, options.TableName);

        // The count is logged before returning 0, so empty exports still show in debug logs.
        if (table.Rows.Count == 0)
        {
            return 0;
        }

        // Rows go to the same configured table that GetData reads.
        using var bcp = new SqlBulkCopy(_connStrings.CSI03ConnectionString);
        bcp.DestinationTableName = options.TableName;
        bcp.WriteToServer(table);
        return bcp.RowsCopied;
    }

    public void SetStatus(string accountId, string status)
    {
        logger.LogDebug("Setting status={Status} for {Customer} in {Scraper}", status, accountId, options.ScraperName);

        using var conn = new SqlConnection(_connStrings.V2ReportsConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // getdate() uses the server clock, and the update matches on both site and account, so the
        // same account id on another site is left alone.
        cmd.CommandText = "UPDATE dbo.AcnmSMLoginInfo SET LastScrapedOn=getdate(), Status=@Status WHERE SMSite=@SMSite AND AccID=@AccountID";
        cmd.Parameters.AddWithValue("@SMSite", options.ScraperName);
        cmd.Parameters.AddWithValue("@AccountID", accountId);
        cmd.Parameters.AddWithValue("@Status", status);
        cmd.ExecuteNonQuery();
    }
}
