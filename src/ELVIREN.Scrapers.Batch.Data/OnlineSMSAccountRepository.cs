/*
 * Loads the OnlineSMS login rows a job should process from the AutoRepairSMS database.
 * GetCustomers passes the job config into OnlineSMSQueryStringBuilder in a set order: include
 * list, then exclude list, then table freshness. It then runs the text and binds every parameter
 * the builder collected. The table names for the freshness check come from the configured compare
 * details and their children.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Batch.Core.Contracts;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Data.Builders;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ELVIREN.Scrapers.Batch.Data;

public class OnlineSMSAccountRepository : IOnlineSMSAccountRepository
{
    private ConnectionStrings _connStrings;
    private ILogger<OnlineSMSAccountRepository> logger;
    private readonly string appName;
    private readonly IOnlineSMSJobConfig options;

    public OnlineSMSAccountRepository(OnlineSMSJobConfigOptions jobConfig, ConnectionStrings connectionStrings, ILogger<OnlineSMSAccountRepository> logger)
    {
        _connStrings = connectionStrings;
        this.logger = logger;
        appName = jobConfig.Value.AppName;
        options = jobConfig.Value;
    }

    public DataTable GetCustomers()
    {
        logger.LogDebug("Fetching customers for {AppName}", appName);

        // BatchSize becomes TOP, and a value of 0 or less fetches every matching row.
        var builder = new OnlineSMSQueryStringBuilder(appName, options.BatchSize);
        // The include list goes first so that FilterTables sees it and skips the freshness check.
        builder.FilterCustomer(options.I_CST, true);
        builder.FilterCustomer(options.E_CST, false);
        builder.FilterTables(GetTables(options.CompareDetails), options.LookbackDays);
        var qry_AutoRepairSMS_getCustomers = builder.Build();

        using var sda_AutoRepairSMS = new SqlDataAdapter(qry_AutoRepairSMS_getCustomers, _connStrings.AutoRepairSMSConnectionString);
        foreach (var parameter in builder.Parameters)
        {
            sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue(parameter.Key, parameter.Value);
        }

        DataTable dt = new DataTable();
        sda_AutoRepairSMS.Fill(dt);

        logger.LogDebug("{Count} accounts found for {AppName}", dt.Rows.Count, appName);

        return dt;
    }

    private static string BreakParts(string values)
    {
        return String.Join(", ", values.Split(',').Select(x => "'" + x.Trim() + "'"));
    }

    private static HashSet<string> GetTables(IEnumerable<CompareDetails> compareDetails)
    {
        // Case-insensitive, so names that differ only in case yield a single NOT EXISTS clause.
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var detail in compareDetails)
        {
            tables.Add(detail.TableName);
            // Details with null or empty Children add only their own table.
            if (detail.Children is null || detail.Children.Length == 0)
            {
                continue;
            }

            foreach (var child in detail.Children)
            {
                tables.Add(child.TableName);
            }
        }

        return tables;
    }
}
