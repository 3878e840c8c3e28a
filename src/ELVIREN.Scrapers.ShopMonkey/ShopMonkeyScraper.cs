/*
 * Copies records from the ShopMonkey API into chunked DataSets, picking one table by the parent
 * table name in the parameters. GetData logs in, hands off to one extractor and logs out in a
 * finally block. Orders are read page by page until the API reports no more rows, the reported
 * total is reached or the existing-data validator asks to stop. Customers, vehicles and services
 * are fetched one ID at a time. Their IDs come from the Orders validator, minus those already
 * present in each table's own validator. Each row is filled through MapStraightFields from the
 * base class.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.ShopMonkey;

/// <summary>
/// Only the parent table names matched in GetData produce output. The match is exact and
/// case-sensitive, so "ShopMonkey_Services" and "Shopmonkey_Orders" differ in casing on purpose to
/// meet their callers.
/// </summary>
public class ShopMonkeyScraper(ILogger<ShopMonkeyScraper> logger) : JsonMapperBase(logger), IOnlineSMSScraper
{
    private readonly ILogger<ShopMonkeyScraper> logger = logger;

    /// <summary>
    /// Row count at which the per-ID extractors hand out a DataSet and start a fresh clone of the
    /// schema.
    /// </summary>
    private readonly int chunkSize = 100;

    /// <summary>
    /// Being an async iterator, nothing here runs, login included, until the caller starts
    /// enumerating. Logout runs when enumeration ends or the enumerator is disposed.
    /// </summary>
    public async IAsyncEnumerable<DataSet> GetData(OnlineScraperParams param)
    {
        var client = new ShopMonkeyClient(new HttpClient() { BaseAddress = new Uri("https://api.shopmonkey.cloud") }, logger);
        // Login sits outside the try, so a failed login skips Logout.
        await client.Login(param.Account["Username"].ToString(), param.Account["Password"].ToString());

        try
        {
            if (param.ParentTableName == "Shopmonkey_Customers")
            {
                await foreach (var dataSet in ExtractCustomers(param, client))
                    yield return dataSet;
            }
            if (param.ParentTableName == "Shopmonkey_Orders")
            {
                await foreach (var dataSet in ExtractOrders(param, client))
                    yield return dataSet;
            }
            if (param.ParentTableName == "Shopmonkey_Vehicles")
            {
                await foreach (var dataSet in ExtractVehicles(param, client))
                    yield return dataSet;
            }
            if (param.ParentTableName == "ShopMonkey_Services")
            {
                await foreach (var dataSet in ExtractServices(param, client))
                    yield return dataSet;
            }
        }
        finally
        {
            await client.Logout();
        }
    }

    /// <summary>
    /// Fetches the services of every order that has no services stored yet. Each response's data
    /// array becomes several rows.
    /// </summary>
    async IAsyncEnumerable<DataSet> ExtractServices(OnlineScraperParams param, ShopMonkeyClient client)
    {
        var schema = param.Schema.Clone();
        var table = schema.Tables["ShopMonkey_Services"];
        var toProcessingIds = GetServicesToProcess(param);
        var count = 1;
        foreach (var id in toProcessingIds)
        {
            logger.LogDebug("[{Current}/{Total}] Fetching services for Order: {OrderId}", count++, toProcessingIds.Count, id);
            var response = await client.GetServices(id);
            var data = response.SelectToken("data");
            foreach (var item in data.Children())
            {
                var row = table.NewRow();
                MapStraightFields(item, row);
                table.Rows.Add(row);

                // A full chunk is yielded and then replaced by a new clone rather than cleared, so
                // the DataSet the caller got is not changed later. The 5-second pause runs before
                // fetching resumes.
                if (table.Rows.Count >= chunkSize)
                {
                    yield return schema;
                    schema = param.Schema.Clone();
                    table = schema.Tables["ShopMonkey_Services"];
                    await Task.Delay(5 * 1000);
                }
            }
        }
        // A trailing partial chunk is yielded only if it has rows, so an empty ID set yields
        // nothing.
        if (table.Rows.Count > 0)
            yield return schema;
    }

    /// <summary>
    /// Except compares case-sensitively and ToHashSet then drops case-only duplicates. For example,
    /// order IDs {"a1","A1","b2"} against stored service OrderIds {"b2"} give {"a1","A1"}, which
    /// collapses to {"a1"}.
    /// </summary>
    static HashSet<string> GetServicesToProcess(OnlineScraperParams param)
    {
        var currentSchema = param.Validators["ShopMonkey_Services"];
        var referenceIds = param.Validators["Shopmonkey_Orders"].SelectValues("Id");
        var refetchIds = currentSchema.SelectValues("OrderId");
        var toProcessingIds = referenceIds.Except(refetchIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return toProcessingIds;
    }

    /// <summary>
    /// Same chunking as ExtractServices, but each vehicle response holds one object in data, giving
    /// one row.
    /// </summary>
    async IAsyncEnumerable<DataSet> ExtractVehicles(OnlineScraperParams param, ShopMonkeyClient client)
    {
        var schema = param.Schema.Clone();
        var table = schema.Tables["Shopmonkey_Vehicles"];
        var toProcessingIds = GetVehiclesToProcess(param);
        var count = 1;
        foreach (var id in toProcessingIds)
        {
            logger.LogDebug("[{Current}/{Total}] Fetching vehicle: {VehicleId}", count++, toProcessingIds.Count, id);
            var response = await client.GetVehicle(id);
            var row = table.NewRow();
            var item = response.SelectToken("data");
            MapStraightFields(item, row);
            table.Rows.Add(row);

            if (table.Rows.Count >= chunkSize)
            {
                yield return schema;
                schema = param.Schema.Clone();
                table = schema.Tables["Shopmonkey_Vehicles"];
                await Task.Delay(5 * 1000);
            }
        }
        if (table.Rows.Count > 0)
            yield return schema;
    }

    /// <summary>
    /// Vehicle IDs are those referenced by stored orders that are not yet stored as vehicles.
    /// </summary>
    static HashSet<string> GetVehiclesToProcess(OnlineScraperParams param)
    {
        var currentSchema = param.Validators["Shopmonkey_Vehicles"];
        var referenceIds = param.Validators["Shopmonkey_Orders"].SelectValues("VehicleId");
        var refetchIds = currentSchema.SelectValues("Id");
        var toProcessingIds = referenceIds.Except(refetchIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return toProcessingIds;
    }

    /// <summary>
    /// Unlike the per-ID extractors, every page lands in one table and exactly one DataSet is
    /// yielded, even if it is empty.
    /// </summary>
    async IAsyncEnumerable<DataSet> ExtractOrders(OnlineScraperParams param, ShopMonkeyClient client)
    {
        var schema = param.Schema.Clone();
        var table = schema.Tables["Shopmonkey_Orders"];

        await foreach (var token in client.GetOrders())
        {
            if (!ExtractOrders(table, token, param.Validators["Shopmonkey_Orders"]))
                break;
        }
        yield return schema;
    }

    /// <summary>
    /// Returns true only to ask for another page. Stored rows stay in output whatever is returned.
    /// </summary>
    private bool ExtractOrders(DataTable output, JToken token, IExistingDataValidator existingDataValidator)
    {
        var items = token.SelectToken("data");
        var addedRows = new List<DataRow>();
        foreach (var item in items.Children())
        {
            var row = output.NewRow();
            MapStraightFields(item, row);
            row["LastRefreshedAt"] = item.Value<DateTime>("__lastRefreshedAt");
            // The null-conditional leaves null when an order has no vehicle or customer object
            // instead of throwing.
            row["VehicleId"] = item.SelectToken("vehicle")?.Value<string>("id");
            row["CustomerId"] = item.SelectToken("customer")?.Value<string>("id");
            addedRows.Add(row);
            output.Rows.Add(row);
        }

        var meta = token.SelectToken("meta");
        var hasMore = meta.Value<bool>("hasMore");
        var total = meta.Value<int>("total");
        logger.LogInformation("[{Scraped}/{Total}] rows scraped", output.Rows.Count, total);

        // Stops once the API says there are no further pages or the total is reached. For example,
        // with a total of 250 and pages of 100, the third page brings the count to 250 and paging
        // ends.
        if (!hasMore || output.Rows.Count >= total)
            return false;

        //the validator must be invoked at the end
        return !existingDataValidator.SkipOnMatchFound(addedRows);
    }

    /// <summary>
    /// Customer IDs come from stored orders. Each response fills one row, including the numbered
    /// email and phone columns.
    /// </summary>
    async IAsyncEnumerable<DataSet> ExtractCustomers(OnlineScraperParams param, ShopMonkeyClient client)
    {
        var schema = param.Schema.Clone();
        var table = schema.Tables["Shopmonkey_Customers"];
        var toProcessingIds = GetCustomersToProcess(param);
        var count = 1;
        foreach (var id in toProcessingIds)
        {
            logger.LogDebug("[{Current}/{Total}] Fetching customer: {CustomerId}", count++, toProcessingIds.Count, id);
            var response = await client.GetCustomer(id);
            var row = table.NewRow();
            var item = response.SelectToken("data");
            MapCustomer(item, row);
            table.Rows.Add(row);

            if (table.Rows.Count >= chunkSize)
            {
                yield return schema;
                schema = param.Schema.Clone();
                table = schema.Tables["Shopmonkey_Customers"];
                await Task.Delay(5 * 1000);
            }   
        }
        if (table.Rows.Count > 0)
            yield return schema;
    }

    /// <summary>
    /// Customer IDs are those referenced by stored orders that are not yet stored as customers.
    /// </summary>
    static HashSet<string> GetCustomersToProcess(OnlineScraperParams param)
    {
        var currentSchema = param.Validators["Shopmonkey_Customers"];
        var referenceIds = param.Validators["Shopmonkey_Orders"].SelectValues("CustomerId");
        var refetchIds = currentSchema.SelectValues("Id");
        var toProcessingIds = referenceIds.Except(refetchIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return toProcessingIds;
    }

    void MapCustomer(JToken item, DataRow row)
    {
        MapStraightFields(item, row);
        ExtractArray(item, row, "emails", "email", "Email");
        ExtractArray(item, row, "phoneNumbers", "number", "Phone");
    }
    /// <summary>
    /// Writes up to four array values into columns named by the prefix plus a 1-based index. For
    /// example, three phone numbers fill Phone1 to Phone3.
    /// </summary>
    void ExtractArray(JToken item, DataRow row, string arrayName, string valueName, string propertyInitials)
    {
        var emails = item.SelectToken(arrayName);
        // A missing array, or a token that is not an array, leaves those columns untouched.
        if (emails is null)
            return;
        if (emails.Type == JTokenType.Array)
        {
            var count = 0;
            foreach (var email in emails.Children())
            {
                count++;
                // On a fifth element the method logs and returns, keeping the first four values.
                // The same log text appears for phone numbers as for emails.
                if (count > 4)
                {
                    logger.LogError("Only 4 emails are allowed for a customer");
                    return;
                }
                row[propertyInitials + count.ToString()] = email.Value<string>(valueName);
            }
        }
    }
}
