/*
 * Scrapes repair orders, customers and vehicles from an online shop-management account into a copy
 * of the requested schema. After logging in, it walks the paged document list, and for each
 * document it builds one row per schema table from the list item and that document's detail JSON.
 * Because the client caches details, the three tables' extractors share a single request per
 * document. Validators skip rows that are already known, and their result on the new repair orders
 * can end paging early. The client logs out once paging finishes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;
using System.Data;
using ELVIREN.Scrapers.Core.Models;

namespace ELVIREN.Scrapers.AllDataOnline;

public class AllDataOnlineScraper : JsonMapperBase, IOnlineSMSScraper
{
    private readonly IOptions<ProxyOptions> proxyOptions;
    private readonly ILogger<AllDataOnlineScraper> logger;

    public AllDataOnlineScraper(ILogger<AllDataOnlineScraper> logger,IOptions<ProxyOptions> proxy):base(logger)
    {
        proxyOptions = proxy;
        this.logger = logger;
    }

    /// <summary>
    /// Yields exactly one DataSet for the parent table "AllDataOnline_RO" and nothing for any other
    /// name.
    /// </summary>
    public async IAsyncEnumerable<DataSet> GetData(OnlineScraperParams param)
    {
        if (param.ParentTableName == "AllDataOnline_RO")
        {
            yield return await ExtractRepairOrders(param);
        }
    }

    private async Task<DataSet> ExtractRepairOrders(OnlineScraperParams param)
    {
        var client = new AllDataOnlineClient(logger, proxyOptions.Value);
        var url = new Uri(param.Account["URL"].ToString());
        var username = param.Account["Username"].ToString();
        var password = param.Account["Password"].ToString();
        await client.LoginAsync(url.GetLeftPart(UriPartial.Authority), username, password, default);
        // Clone copies the tables and columns but no rows, so the output starts empty.
        var output = param.Schema.Clone();

        var content = await client.GetRepairOrdersAsync();

        while (true)
        {
            var page = JToken.Parse(content);
            var doBreak = await ExtractRepairOrder(client, output, param, page);
            var pageInfo = page.SelectToken("pagination");
            // Adding one to the response's page gives both the page to request next and a
            // one-based number for the log; for example, response page 0 leads to a request for
            // page 1.
            var currentPage = pageInfo!.Value<int>("page") + 1;
            var pageCount = pageInfo.Value<int>("pageCount");
            var totalItems = pageInfo.Value<int>("totalCount");
            // Only repair-order rows added in this run are counted, because rows that already
            // exist are never added.
            var totalScraped = output.Tables["AllDataOnline_RO"]!.Rows.Count;

            logger.LogDebug("[{CurrentPage}/{TotalPage}] RO scraped {ScrapedCount}/{TotalItemCount}", currentPage, pageCount,
                totalScraped, totalItems);

            var nextPageLink = pageInfo.SelectToken("_links.next.href")?.Value<string>();
            // Paging stops when the validator signals a match, when the rows added reach the
            // server's total, or when the pagination block has no next link.
            if (doBreak || totalScraped >= totalItems || string.IsNullOrEmpty(nextPageLink))
            {
                break;
            }

            content = await client.GetRepairOrdersAsync(currentPage);
        }

        await client.LogoutAsync();
        return output;
    }

    /// <summary>
    /// For each document in the page, every table in the output gets a fresh row stamped with
    /// BigId. A row is added only when its table's extractor reports it as new. Rows for tables
    /// with other names are created but never added. New repair-order rows are also collected so
    /// the validator can judge the page as a whole.
    /// </summary>
    private async Task<bool> ExtractRepairOrder(AllDataOnlineClient client, DataSet output,
        OnlineScraperParams param, JToken token)
    {
        // The account's CustomerID becomes the BigId column of every row.
        var bigId = param.Account["CustomerID"].ToString()!;

        var roValidator = param.Validators["AllDataOnline_RO"];
        var customersValidator = param.Validators["AllDataOnline_Customers"];
        var vehiclesValidator = param.Validators["AllDataOnline_Vehicles"];

        var tokens = token.Value<JArray>("documents")!;
        var rowsToCheck = new List<DataRow>(tokens.Count);

        foreach (var item in tokens)
        {
            foreach (DataTable table in output.Tables)
            {
                var row = table.NewRow();
                MapBigId(row, bigId);
                var changed = false;
                if (table.TableName == "AllDataOnline_RO")
                {
                    changed = await ExtractRepairOrder(client, row, roValidator, item);
                    if (changed)
                    {
                        rowsToCheck.Add(row);
                    }
                }

                if (table.TableName == "AllDataOnline_Customers")
                {
                    changed = await ExtractCustomers(client, row, customersValidator, item);
                }

                if (table.TableName == "AllDataOnline_Vehicles")
                {
                    changed = await ExtractVehicles(client, row, vehiclesValidator, item);
                }

                if (changed)
                {
                    table.Rows.Add(row);
                }
            }
        }
        // The validator's answer goes back to ExtractRepairOrders, where true ends paging after
        // this page.
        var rowAdded = roValidator.SkipOnMatchFound(rowsToCheck);

        return rowAdded;
    }


    private static void MapBigId(DataRow row, string bigId)
    {
        row["BigId"] = bigId;
    }

    /// <summary>
    /// List-item fields are mapped first so the validator can judge the row. A false result from
    /// Add discards the row without a detail request. Otherwise, fields are layered in this order:
    /// the document detail, then customerVehicle, then its nested vehicle.
    /// </summary>
    private async Task<bool> ExtractVehicles(AllDataOnlineClient client, DataRow row, IExistingDataValidator validator,
        JToken token)
    {
        MapStraightFields(token, row);

        var rowAdded = validator.Add(row);

        if (!rowAdded)
        {
            return false;
        }

        var detail = token.Value<long>("documentId");
        var details = JToken.Parse(await client.GetRepairOrderDetailsAsync(detail));

        MapStraightFields(details, row);

        var customerVehicle = details.SelectToken("customerVehicle");

        // Both checks are needed: SelectToken returns null for a missing property, but returns a
        // token of type Null for a property that is present with a JSON null value.
        if (customerVehicle != null && customerVehicle.Type != JTokenType.Null)
        {
            MapStraightFields(customerVehicle, row);

            var vehicle = customerVehicle.SelectToken("vehicle");

            if (vehicle != null && vehicle.Type != JTokenType.Null)
            {
                MapStraightFields(vehicle, row);
            }
        }

        return true;
    }

    /// <summary>
    /// Follows the same flow as ExtractVehicles: the validator's Add decides first, and only new
    /// rows cost a detail request. Customer fields then come from customer.customerInfo, and the
    /// full name comes from the list item.
    /// </summary>
    private async Task<bool> ExtractCustomers(AllDataOnlineClient client, DataRow row, IExistingDataValidator validator,
        JToken token)
    {
        MapStraightFields(token, row);

        var rowAdded = validator.Add(row);

        if (!rowAdded)
        {
            return false;
        }


        var detail = token.Value<long>("documentId");
        var details = JToken.Parse(await client.GetRepairOrderDetailsAsync(detail));

        MapStraightFields(details, row);

        var customerInfo = details.SelectToken("customer.customerInfo");

        if (customerInfo != null && customerInfo.Type != JTokenType.Null)
        {
            MapString(token, "customerName", row, "FullName");
            MapStraightFields(customerInfo, row);
            var contactMethods = customerInfo.SelectToken("contactMethods");
            var phoneCounter = 1;
            // An entry named exactly "email" (compared case-sensitively) fills Email, so a later
            // email entry overwrites an earlier one. Every other entry fills Phone1 to Phone3 in
            // order, and the rest are dropped. For example, [phone a, email, phone b, phone c,
            // phone d] gives Phone1=a, Phone2=b, Phone3=c, and d is ignored.
            foreach (var method in contactMethods!)
            {
                var name = method.Value<string>("name");
                var value = method.Value<string>("value");
                if (string.Equals(name, "email"))
                {
                    row["Email"] = value;
                }
                else if (phoneCounter < 4)
                {
                    var nonDigitDetected = value!.Any(x => !char.IsDigit(x));
                    row["Phone" + phoneCounter] = value;
                    phoneCounter++;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Uses Contains rather than Add, so checking a repair order never registers it with the
    /// validator. Known orders return false before the detail request is made.
    /// </summary>
    private async Task<bool> ExtractRepairOrder(AllDataOnlineClient client, DataRow row,
        IExistingDataValidator roValidator, JToken token)
    {
        MapStraightFields(token, row);

        var exists = roValidator.Contains(row);

        if (exists)
        {
            return false;
        }

        var detail = token.Value<long>("documentId");
        var details = JToken.Parse(await client.GetRepairOrderDetailsAsync(detail));

        MapRepairOrder(row, details);
        return true;
    }

    /// <summary>
    /// Maps the detail's top-level fields, then selected values from each nested object. Each
    /// nested object is skipped when it is missing or JSON null, so the matching columns keep
    /// whatever the earlier mapping left in them.
    /// </summary>
    private void MapRepairOrder(DataRow row, JToken detailsToken)
    {
        MapStraightFields(detailsToken, row);

        var cv = detailsToken.SelectToken("customerVehicle");
        if (cv != null && cv.Type != JTokenType.Null)
        {
            MapLong(cv, "customerVehicleId", row, "CustomerVehicleId");
        }

        var paymentInfo = detailsToken.SelectToken("paymentInformation");
        if (paymentInfo != null && paymentInfo.Type != JTokenType.Null)
        {
            MapDouble(paymentInfo, "dueBalance", row, "DueBalance");
            MapDouble(paymentInfo, "invoiceTotal", row, "InvoiceTotal");
            MapDouble(paymentInfo, "paidToDate", row, "PaidToDate");
            MapDouble(paymentInfo, "refundedToDate", row, "RefundedToDate");
        }

        var writer = detailsToken.SelectToken("serviceWriter");
        if (writer != null && writer.Type != JTokenType.Null)
        {
            MapInt(writer, "serviceWriterId", row, "ServiceWriterId");
            MapString(writer, "name", row, "ServiceWriterName");
        }

        var tech = detailsToken.SelectToken("technician");
        if (tech != null && tech.Type != JTokenType.Null)
        {
            MapInt(tech, "technicianId", row, "TechnicianId");
            MapString(tech, "name", row, "TechnicianName");
        }
    }
}
