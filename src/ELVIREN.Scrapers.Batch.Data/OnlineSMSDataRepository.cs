using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ELVIREN.Scrapers.Batch.Data;

public class OnlineSMSDataRepository : IOnlineSMSDataRepository
{
    private ILogger<OnlineSMSAccountRepository> logger;
    private readonly string schema;
    private readonly string connectionString;
    private readonly string appName;

    public OnlineSMSDataRepository(OnlineSMSJobConfigOptions options, ConnectionStrings connectionStrings, ILogger<OnlineSMSAccountRepository> logger)
    {
        this.logger = logger;
        this.schema = options.Value.Schema;
        this.connectionString = connectionStrings.AutoRepairSMSConnectionString;
        this.appName = options.Value.AppName;
    }

    public DataSet GetSchema(string[] tableNames)
    {
        logger.LogDebug("Fetching schema in {TableName}", string.Join(",", tableNames));

        // One batch of zero-row SELECTs. Fill makes one table per statement in order, which the
        // index loop below relies on. The schema is joined straight onto the name, so it must
        // carry its own separator: "dbo." plus "Orders" gives dbo.Orders.
        var sql = string.Join(Environment.NewLine, tableNames.Select(x => $"SELECT * FROM {schema}{x} WHERE 1=0;"));
        using var sda_AutoRepairSMS = new SqlDataAdapter(sql, connectionString);
        DataSet ds = new DataSet();
        sda_AutoRepairSMS.Fill(ds);

        for (int i = 0; i < tableNames.Length; i++)
        {
            // Replaces the default names Table, Table1 and so on with the requested names.
            ds.Tables[i].TableName = tableNames[i];
        }

        return ds;
    }

    public HashSet<DataRow> GetData(string customerId, string tableName, string[] columns)
    {
        logger.LogDebug("Fetching data in {TableName} for {CustomerId}", tableName, customerId);

        // Column names are bracket-quoted. The comparer uses the same columns, so rows with equal
        // values in them collapse to one entry.
        var sql = $"SELECT [{string.Join("], [", columns)}] FROM {schema}{tableName} WHERE BigId=@CustomerId";
        using var sda_AutoRepairSMS = new SqlDataAdapter(sql, connectionString);
        sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue("@CustomerId", customerId);

        DataTable dt = new DataTable();
        sda_AutoRepairSMS.Fill(dt);

        logger.LogDebug("{Count} rows found in {TableName} for {CustomerId}", dt.Rows.Count, tableName, customerId);
        var comparer = new ColumnDataRowComparer(columns);

        // Even an empty set carries the comparer, so later adds and lookups use the same column
        // equality.
        if (dt.Rows is null || dt.Rows.Count == 0)
        {
            return new HashSet<DataRow>(comparer);
        }

        return new HashSet<DataRow>(dt.Rows.Cast<DataRow>(), comparer);
    }

    public DataTable GetData(string customerId, string tableName)
    {
        logger.LogDebug("Fetching data in {TableName} for {CustomerId}", tableName, customerId);

        var sql = $"SELECT * FROM {schema}{tableName} WHERE BigId=@CustomerId";
        using var sda_AutoRepairSMS = new SqlDataAdapter(sql, connectionString);
        sda_AutoRepairSMS.SelectCommand.Parameters.AddWithValue("@CustomerId", customerId);

        DataTable dt = new DataTable();
        sda_AutoRepairSMS.Fill(dt);

        logger.LogDebug("{Count} rows found in {TableName} for {CustomerId}", dt.Rows.Count, tableName, customerId);
        return dt;
    }

    public int PutData(string tableName, DataTable table)
    {
        logger.LogDebug("Exporting {Count} rows for {Table}", table.Rows.Count, tableName);

        // The check comes after the log, so zero-row calls are still logged.
        if (table.Rows!.Count == 0)
        {
            return 0;
        }

        using var bcp_AutoRepairSMS = new SqlBulkCopy(connectionString);
        bcp_AutoRepairSMS.DestinationTableName = schema + tableName;

        // Mapping by name lets the source columns come in any order, but each one must exist in
        // the destination.
        foreach (DataColumn column in table.Columns)
        {
            bcp_AutoRepairSMS.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        }

        try
        {
            bcp_AutoRepairSMS.WriteToServer(table);
        }
        catch (Exception ex)
        {
            // Logs the error and rethrows with the original stack trace.
            logger.LogError(ex, "Failed to write");
            throw;
        }

        logger.LogDebug("{Count} rows exported for {Table}", bcp_AutoRepairSMS.RowsCopied, tableName);
        return bcp_AutoRepairSMS.RowsCopied;
    }

    public DateTime? GetLastUpdated(string customerID, string tableName)
    {
        using var conn = new SqlConnection(connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @$"SELECT LastUpdatedOn
FROM {schema}LastUpdateOnlineSms 
WHERE AppName=@AppName 
    AND BigID=@CustomerID
    AND TableName=@TableName";
        cmd.Parameters.AddWithValue("@AppName", appName);
        cmd.Parameters.AddWithValue("@TableName", tableName);
        cmd.Parameters.AddWithValue("@CustomerID", customerID);
        using var reader = cmd.ExecuteReader();
        // Only the first row is read. No row or a NULL LastUpdatedOn both give null.
        while (reader.Read())
        {
            object dateValue = reader.GetValue(0);
            return dateValue is null || dateValue == DBNull.Value ? null : reader.GetDateTime(0);
        }

        return null;
    }

    public void SetLastUpdated(string customerID, string tableName, DateTime lastUpdated)
    {
        logger.LogDebug("Setting last updated={LastUpdated} for {Customer} in {Scraper}", lastUpdated, customerID, appName);

        using var conn = new SqlConnection(connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @$"UPDATE {schema}LastUpdateOnlineSms 
SET LastUpdatedOn=@LastUpdatedOn 
WHERE AppName=@AppName 
    AND BigID=@CustomerID
    AND TableName=@TableName";
        cmd.Parameters.AddWithValue("@LastUpdatedOn", lastUpdated);
        cmd.Parameters.AddWithValue("@AppName", appName);
        cmd.Parameters.AddWithValue("@TableName", tableName);
        cmd.Parameters.AddWithValue("@CustomerID", customerID);

        // Rows are keyed by AppName, BigID and TableName. The insert below reuses these
        // parameters, so only the command text changes.
        if (cmd.ExecuteNonQuery() > 0)
        {
            return;
        }

        // if nothing was updated, insert on the off chance entry doesn't exist
        cmd.CommandText = @$"INSERT INTO {schema}LastUpdateOnlineSms
(AppName, BigID, TableName, LastUpdatedOn) VALUES
(@AppName, @CustomerID, @TableName, @LastUpdatedOn)";
        cmd.ExecuteNonQuery();
    }
}
