/*
 * Pulls repair-order data from the Tekion web API for one account and turns it into DataSets
 * shaped like the caller's schema. GetData picks one of three paths by parent table name. The
 * first pages through repair orders with their customers, addresses, phones, fees, vehicles and
 * jobs. The second pages through vehicles with their repair-order links, and the third fetches
 * jobs for repair orders the jobs validator does not yet hold. Each path logs in once through
 * TekionClient, clones param.Schema, fills rows from JSON hits and lets the per-table validators
 * in param.Validators decide which rows to keep. Every yielded DataSet then gets the account's
 * CustomerID written into any BigId column.
 */
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using ELVIREN.Scrapers.Core;
using ELVIREN.Scrapers.Core.Contract;
using ELVIREN.Scrapers.Core.Models;

using System.Data;
using System.Text;

namespace ELVIREN.Scrapers.Tekion
{
    /// <summary>
    /// Holds only the logger; each extraction path builds its own authenticated client, so separate
    /// calls share nothing but the param objects passed in.
    /// </summary>
    public class TekionScraper : JsonMapperBase, IOnlineSMSScraper
    {
        private ILogger<TekionScraper> logger;

        public TekionScraper(ILogger<TekionScraper> logger) : base(logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The three table names are compared exactly and case-sensitively, so at most one branch
        /// runs, and any other ParentTableName ends the stream without yielding. The RO path yields
        /// a single DataSet, while the other two forward whatever their async streams produce.
        /// </summary>
        public async IAsyncEnumerable<DataSet> GetData(OnlineScraperParams param)
        {
            if (string.Equals(param.ParentTableName, "Tekion_RO"))
            {
                DataSet output = await ExtractRepairOrderPage(param);
                MapAccount(param.Account, output);
                yield return output;
            }
            if (string.Equals(param.ParentTableName, "Tekion_Vehicles"))
            {
                await foreach (DataSet output in ExtractVehicles(param))
                {
                    MapAccount(param.Account, output);
                    yield return output;
                }
            }
            if (string.Equals(param.ParentTableName, "Tekion_Jobs"))
            {
                await foreach (DataSet output in ExtractJobs(param))
                {
                    MapAccount(param.Account, output);
                    yield return output;
                }
            }
        }
        /// <summary>
        /// Stamps every row of every table that has a BigId column with the account's CustomerID.
        /// Empty sets and empty tables are skipped, and tables without BigId are left untouched.
        /// </summary>
        private static void MapAccount(DataRow account, DataSet set)
        {
            if (set.Tables.Count == 0) return;
            var customerId = account["CustomerID"].ToString()!;
            foreach (DataTable table in set.Tables)
            {
                if (table.Rows.Count == 0) continue;
                if (table.Columns.Contains("BigId"))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        row["BigId"] = customerId;
                    }
                }
            }
        }
        /// <summary>
        /// Builds a new HttpClient per call with a clientId header and logs in with the account's
        /// Username and Password before returning the client. Each extraction path calls this once,
        /// so one GetData call performs one login.
        /// </summary>
        private async Task<TekionClient> GetAuthenticatedClient(DataRow account)
        {
            string username = account["Username"].ToString()!;
            string password = account["Password"].ToString()!;

            var http = new HttpClient { BaseAddress = new Uri("https://app.tekioncloud.com") };
            http.DefaultRequestHeaders.Add("clientId", "web");
            TekionClient client = new(http, logger);
            await client.Login(username, password);
            return client;
        }
        /// <summary>
        /// Overwrites TenantId and DealerId on every row with the values held by the logged-in
        /// client. It runs after each page, so rows from earlier pages are rewritten with the same
        /// values. A table with no rows, or with neither column, is left alone.
        /// </summary>
        private static void MapClientIds(DataTable table, TekionClient client)
        {
            if (table.Rows.Count == 0) return;

            bool hasTenantId = table.Columns.Contains("TenantId");
            bool hasDealerId = table.Columns.Contains("DealerId");
            if (!hasTenantId && !hasDealerId) return;
            foreach (DataRow row in table.Rows)
            {
                if (hasTenantId)
                {
                    row["TenantId"] = client.TenantId;
                }
                if (hasDealerId)
                {
                    row["DealerId"] = client.DealerId;
                }
            }
        }
        /// <summary>
        /// Example: causes [{causeText:"A"},{causeText:"B"}] joined with "," gives "A,B"; a missing
        /// array gives an empty string.
        /// </summary>
        private static string SelectAndJoin(JToken token, string arraySelector, string valueSelection, string separator)
        {
            IEnumerable<string> strings = SelectValues(token, arraySelector, valueSelection);
            return string.Join(separator, strings);
        }
        /// <summary>
        /// Reads valueSelection from each child of the token at arraySelector. A missing array
        /// yields nothing rather than failing.
        /// </summary>
        private static IEnumerable<string> SelectValues(JToken token, string arraySelector, string valueSelection)
        {
            var array = token.SelectToken(arraySelector);
            if (array == null) yield break;

            foreach (var each in array.Children())
            {
                yield return each.Value<string>(valueSelection)!;
            }
        }
        /// <summary>
        /// Works out which repair orders still lack jobs, fetches their jobs one by one and yields
        /// a single DataSet only if at least one job row was produced. Responses whose status is
        /// not exactly "success", or that carry no data, are skipped rather than ending the run.
        /// </summary>
        private async IAsyncEnumerable<DataSet> ExtractJobs(OnlineScraperParams param)
        {
            // Both validators must exist under these keys.
            List<string> roIds = GetRepairOrderIdsToProcess(param.Validators["Tekion_RO"], param.Validators["Tekion_Jobs"]);
            TekionClient client = await GetAuthenticatedClient(param.Account);
            if (roIds.Count == 0) yield break;
            DataSet output = param.Schema.Clone();
            DataTable dtJobs = output.Tables["Tekion_Jobs"]!;
            foreach (string roId in roIds)
            {
                var result = await client.GetJobs(roId);
                var status = result.SelectToken("status")!.Value<string>()!;
                if (string.IsNullOrEmpty(status) || !string.Equals(status, "success")) continue;

                var data = result.SelectToken("data");
                if (data == null) continue;

                foreach (var each in data.Children())
                {
                    DataRow row = dtJobs.NewRow();
                    MapStraightFields(each, row);
                    MapJobDescription(each, row);
                    dtJobs.Rows.Add(row);
                }
            }
            if (dtJobs.Rows.Count == 0) yield break;
            yield return output;
        }
        /// <summary>
        /// Used by the repair-order path. For each hit, a throwaway row carrying only RoId asks the
        /// jobs validator whether that order is already covered. NewRow does not attach the row to
        /// the table, so skipped probes leave dtJobs unchanged.
        /// </summary>
        private async ValueTask ExtractJobs(TekionClient client, DataTable dtJobs, JToken hits, IExistingDataValidator validatorJobs)
        {
            foreach (var each in hits.Children())
            {
                var roId = each.SelectToken("id")!.ToString()!;
                DataRow row = dtJobs.NewRow();
                row["RoId"] = roId;
                if (validatorJobs.Contains(row)) continue;
                await ExtractJobs(client, dtJobs, roId);
            }
        }
        /// <summary>
        /// Fetches and maps the jobs of a single repair order with the same logic as
        /// ExtractJobs(param), appending to the shared jobs table. Non-success or data-less
        /// responses add nothing.
        /// </summary>
        private async ValueTask ExtractJobs(TekionClient client, DataTable dtJobs, string roId)
        {
            logger.LogDebug("Extracting jobs for RO: {RO}", roId);
            var result = await client.GetJobs(roId);
            var status = result.SelectToken("status")!.Value<string>()!;
            if (string.IsNullOrEmpty(status) || !string.Equals(status, "success")) return;

            var data = result.SelectToken("data");
            if (data == null) return;

            foreach (var each in data.Children())
            {
                DataRow job = dtJobs.NewRow();
                MapStraightFields(each, job);
                MapJobDescription(each, job);
                dtJobs.Rows.Add(job);
            }
        }

        /// <summary>
        /// Builds free text with one block per operation. Each block holds its story lines on
        /// separate lines, then a concern line, then the causes joined by commas (the same in every
        /// block), then the operation's part names, then a blank line.
        /// </summary>
        private void MapJobDescription(JToken hit, DataRow row)
        {
            StringBuilder builder = new();
            try
            {
                var causesTexts = SelectAndJoin(hit, "causes", "causeText", ",");
                var concern = hit.Value<string>("concern");
                var operations = hit.SelectToken("operations")!;
                foreach (var operation in operations)
                {
                    var opcode = operation.Value<string>("opcodeDescription")!;
                    // When the operation description merely repeats the concern, the opcode is
                    // shown instead. Example: concern "Oil change", opcodeDescription "Oil change"
                    // and opcode "OC1" give "concern: OC1-Oil change".
                    if (string.Equals(opcode, concern)) opcode = operation.Value<string>("opcode");
                    var parts = SelectAndJoin(operation, "partLineV2s", "resolvedPartName", ",");

                    var text = SelectAndJoin(operation, "storyLines", "text", Environment.NewLine);
                    builder.AppendLine(text);
                    builder.AppendFormat("concern: {0}-{1}", opcode, concern).AppendLine();
                    builder.AppendFormat("causes: {0}", causesTexts).AppendLine();
                    builder.AppendFormat("parts: {0}", parts).AppendLine();
                    builder.AppendLine();
                }
            }
            catch (Exception error)
            {
                // Any JSON error, including a missing operations array, is logged, and the text
                // built so far is still stored. This way one malformed job does not stop the rest.
                logger.LogError(error, "Failed to map job description");
            }
            row["Description"] = builder.ToString();
        }
        /// <summary>
        /// Except also removes duplicates, so each repair-order id appears at most once. Example:
        /// RO ids {1,2,2,3} and job RoIds {2} give [1,3].
        /// </summary>
        private static List<string> GetRepairOrderIdsToProcess(IExistingDataValidator roValidator, IExistingDataValidator jobsValidator)
        {
            var roIds = roValidator.SelectValues("Id");
            var idsAlreadyInJobsTable = jobsValidator.SelectValues("RoId");
            return [.. roIds.Except(idsAlreadyInJobsTable)];
        }
        /// <summary>
        /// Pages through repair orders 50 at a time and fills every schema table from each page. It
        /// also fetches jobs for the page's orders when a jobs table exists and stamps client ids
        /// on repair-order rows. The loop ends on a non-success status, when the RO validator
        /// reports a match, or once start or the RO row count reaches the total from the first
        /// page.
        /// </summary>
        private async Task<DataSet> ExtractRepairOrderPage(OnlineScraperParams param)
        {
            int start = 0;
            int size = 50;
            var client = await GetAuthenticatedClient(param.Account);
            // -1 marks that the total has not been read yet; only the first successful page sets
            // it.
            int total = -1;
            DataSet output = param.Schema.Clone();
            do
            {
                logger.LogDebug("Getting RO Start: {Start} and Size: {Size}", start, size);
                var page = await client.GetRepairOrder(start, size);

                var status = page.SelectToken("status")!.Value<string>()!;
                if (string.IsNullOrEmpty(status) || !string.Equals(status, "success")) break;
                if (total < 0)
                {
                    total = page.SelectToken("data.tableRequest.count")!.Value<int>();
                    logger.LogDebug("Getting RO Start: {Start} and Size: {Size}, Total: {Total}", start, size, total);
                }
                JToken hits = page.SelectToken("data.tableRequest.hits")!;
                bool doesRemainingRecordsExist = ExtractRepairOrderPage(param.Validators, output, hits);
                if (output.Tables.Contains("Tekion_Jobs"))
                {
                    await ExtractJobs(client, output.Tables["Tekion_Jobs"]!, hits, param.Validators["Tekion_Jobs"]);
                }
                if (output.Tables.Contains("Tekion_RO"))
                {
                    MapClientIds(output.Tables["Tekion_RO"]!, client);
                }
                // Example: with a total of 120, pages start at 0, 50 and 100. If 120 RO rows have
                // been gathered by then, the loop stops. Otherwise it fetches at 150 and stops
                // there because start now exceeds the total.
                if (!doesRemainingRecordsExist || start >= total || output.Tables["Tekion_RO"]!.Rows.Count >= total)
                {
                    break;
                }
                // Waits one second between page requests.
                await Task.Delay(1000);
                start += size;
            }
            while (true);

            return output;
        }
        /// <summary>
        /// Sends the page's hits to the extractor matching each table name. Tables with other
        /// names, such as Tekion_Jobs, are still looked up in validators but not filled here, so
        /// every table in the set needs a validator entry. Only the repair-order extractor sets the
        /// return value, which stays true when no Tekion_RO table is present.
        /// </summary>
        private bool ExtractRepairOrderPage(IDictionary<string, IExistingDataValidator> validators, DataSet dsOutput, JToken root)
        {
            bool moreThan10DaysOldFound = true;
            foreach (DataTable table in dsOutput.Tables)
            {
                var tableName = table.TableName;
                var validator = validators[tableName];
                var tableToPopulate = table;
                if (string.Equals(tableName, "Tekion_RO"))
                {
                    moreThan10DaysOldFound = ExtractRepairOrder(root, tableToPopulate, validator);
                }
                else if (string.Equals(tableName, "Tekion_Customers"))
                {
                    ExtractCustomers(root, tableToPopulate, validator);
                }
                else if (string.Equals(tableName, "Tekion_Addresses"))
                {
                    ExtractAddresses(root, tableToPopulate, validator);
                }
                else if (string.Equals(tableName, "Tekion_Phones"))
                {
                    ExtractPhones(root, tableToPopulate, validator);
                }
                else if (string.Equals(tableName, "Tekion_Fees"))
                {
                    ExtractFees(root, tableToPopulate, validator);
                }
                else if (string.Equals(tableName, "Tekion_Vehicles"))
                {
                    ExtractVehicles(root, tableToPopulate, validator);
                }
            }
            return moreThan10DaysOldFound;
        }
        /// <summary>
        /// Emits one row per fee calculation result of each repair order, tagged with that order's
        /// id when the table has a RepairOrderId column. Rows the validator refuses are dropped.
        /// </summary>
        private void ExtractFees(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var feeCalcResultsToken = hit.SelectToken("paySplitTotalsV3.feeCalculationResults");
                if (feeCalcResultsToken == null) continue;

                foreach (var feeToken in feeCalcResultsToken.Children())
                {
                    DataRow row = output.NewRow();
                    MapStraightFields(feeToken, row);
                    if (output.Columns.Contains("RepairOrderId"))
                    {
                        var column = output.Columns["RepairOrderId"]!;
                        MapValue(hit.SelectToken("id"), column, row);
                    }
                    if (!validator.Add(row)) continue;
                    output.Rows.Add(row);
                }
            }
        }
        /// <summary>
        /// Emits one row per phone of the order's customer, tagged with the customer id.
        /// customerInfo cannot be null here because phones was found beneath it.
        /// </summary>
        private void ExtractPhones(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var customerInfo = hit.SelectToken("additionalDetail.customerInfo");
                var phones = hit.SelectToken("additionalDetail.customerInfo.phones");
                if (phones == null) continue;

                foreach (var phone in phones.Children())
                {
                    DataRow row = output.NewRow();
                    MapStraightFields(phone, row);
                    if (output.Columns.Contains("CustomerId"))
                    {
                        var column = output.Columns["CustomerId"]!;
                        MapValue(customerInfo!.SelectToken("id"), column, row);
                    }
                    if (!validator.Add(row)) continue;
                    output.Rows.Add(row);
                }
            }
        }
        /// <summary>
        /// Produces at most one address row per repair order; orders without an address are
        /// skipped.
        /// </summary>
        private void ExtractAddresses(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var customerInfo = hit.SelectToken("additionalDetail.customerInfo");
                var address = hit.SelectToken("additionalDetail.customerInfo.address");
                if (address == null) continue;

                DataRow row = output.NewRow();
                MapStraightFields(address, row);
                if (output.Columns.Contains("CustomerId"))
                {
                    var column = output.Columns["CustomerId"]!;
                    MapValue(customerInfo!.SelectToken("id"), column, row);
                }
                if (!validator.Add(row)) continue;
                output.Rows.Add(row);

            }

        }
        /// <summary>
        /// Produces one customer row per repair order that carries customer info, unless the
        /// validator refuses it.
        /// </summary>
        private void ExtractCustomers(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var customerInfo = hit.SelectToken("additionalDetail.customerInfo");
                if (customerInfo == null) continue;

                DataRow row = output.NewRow();
                MapStraightFields(customerInfo, row);
                if (!validator.Add(row)) continue;
                output.Rows.Add(row);
            }
        }
        /// <summary>
        /// Produces one vehicle row per repair order that carries vehicle info, unless the
        /// validator refuses it.
        /// </summary>
        private void ExtractVehicles(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var vehicleInfo = hit.SelectToken("additionalDetail.vehicleInfo");
                if (vehicleInfo == null) continue;

                DataRow row = output.NewRow();
                MapStraightFields(vehicleInfo, row);
                if (!validator.Add(row)) continue;
                output.Rows.Add(row);
            }
        }
        /// <summary>
        /// Unlike the other extractors, every hit is added without a per-row validator check. The
        /// whole page is then handed to SkipOnMatchFound, and the negated answer tells the caller
        /// whether to keep paging.
        /// </summary>
        private bool ExtractRepairOrder(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            // hits.Count() only sizes the list up front.
            List<DataRow> rows = new(hits.Count());
            foreach (var hit in hits.Children())
            {
                DataRow row = output.NewRow();
                MapRepairOrder(hit, row);
                output.Rows.Add(row);
                rows.Add(row);
            }
            return !validator.SkipOnMatchFound(rows);
        }
        /// <summary>
        /// Fills the straight-mapped fields first. When vehicleId came back empty, it falls back to
        /// the vehicle-info id. TotalDiscount and Mileage come from nested paths, and a missing
        /// path gives null.
        /// </summary>
        internal void MapRepairOrder(JToken hit, DataRow row)
        {
            MapStraightFields(hit, row);
            if (row.IsNull("vehicleId"))
            {
                row["vehicleId"] = hit.SelectToken("additionalDetail.vehicleInfo.id")?.Value<string>();
            }
            row["TotalDiscount"] = hit.SelectToken("invoice.customerPay.totalDiscount.amount")?.Value<decimal>();
            row["Mileage"] = hit.SelectToken("additionalDetail.vehicleInfo.mileageOut")?.Value<string>();
        }
        /// <summary>
        /// Reads the same paged repair-order endpoint but keeps only vehicles and
        /// repair-order-to-vehicle links. It yields one DataSet after all pages, even if empty. It
        /// stops only on a non-success status or when start reaches the total, so with a total of
        /// 120 it requests pages at 0, 50, 100 and 150.
        /// </summary>
        private async IAsyncEnumerable<DataSet> ExtractVehicles(OnlineScraperParams param)
        {
            int start = 0;
            int size = 50;
            TekionClient client = await GetAuthenticatedClient(param.Account);
            int total = -1;
            DataSet output = param.Schema.Clone();
            var validator = param.Validators[param.ParentTableName];
            var dtOutput = output.Tables[param.ParentTableName]!;

            while (true)
            {
                logger.LogDebug("Getting RO Start: {Start} and Size: {Size}, Total: {Total}", start, size, total);
                var page = await client.GetRepairOrder(start, size);

                var status = page.SelectToken("status")!.Value<string>()!;
                if (string.IsNullOrEmpty(status) || !string.Equals(status, "success")) break;

                if (total < 0)
                {
                    total = page.SelectToken("data.tableRequest.count")!.Value<int>();
                    logger.LogDebug("Getting RO Start: {Start} and Size: {Size}, Total: {Total}", start, size, total);
                }
                JToken hits = page.SelectToken("data.tableRequest.hits")!;
                ExtractVehicles(hits, dtOutput, validator);
                // Requires both a Tekion_RO_VEH validator and a Tekion_RO_VEH table in addition to
                // the parent ones.
                var roVehiclesValidator = param.Validators["Tekion_RO_VEH"];
                var dtRoVehicles = output.Tables["Tekion_RO_VEH"]!;
                ExtractRoVehicles(hits, dtRoVehicles, roVehiclesValidator);
                if (start >= total) break;
                await Task.Delay(1000);
                start += size;
            }
            // Removes the parent validator from the caller's dictionary before yielding, so the
            // caller already sees the change when the DataSet arrives.
            param.Validators.Remove(param.ParentTableName);
            yield return output;
        }
        /// <summary>
        /// Links each repair order to its vehicle by id; orders without vehicle info produce no
        /// link row.
        /// </summary>
        private static void ExtractRoVehicles(JToken hits, DataTable output, IExistingDataValidator validator)
        {
            foreach (var hit in hits.Children())
            {
                var roId = hit.SelectToken("id")!.ToString()!;
                var vehicleInfo = hit.SelectToken("additionalDetail.vehicleInfo");
                if (vehicleInfo == null) continue;

                DataRow row = output.NewRow();
                row["OrderId"] = roId;
                row["VehicleId"] = vehicleInfo.SelectToken("id")!.ToString()!;
                if (!validator.Add(row)) continue;
                output.Rows.Add(row);
            }
        }
    }
}
