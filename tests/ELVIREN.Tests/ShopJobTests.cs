/*
 * Runs each shop-system batch job end to end and checks the rows it writes to AutoRepairSMS under
 * BigId 'C1'. Each test seeds its source: an HTTP API answered by WebStandIn from routes and JSON
 * files, or a MySQL or SqlStandIn database. Run then inserts the login row, builds the
 * OnlineSMSScraper config from Details entries, runs the job twice and returns the row counts from
 * the first run. The test reads single columns back to check how source fields were mapped. Being
 * in the MariaDB collection keeps these tests from running in parallel with ShopSystemTests, which
 * also drops and recreates a MySQL database named data.
 */
using MySql.Data.MySqlClient;

namespace ELVIREN.Tests;

/// <summary>Each shop system as a batch job: an OnlineSMSLoginInfo account, its API or database, rows in AutoRepairSMS.</summary>
[Collection("MariaDB")]
public class ShopJobTests
{
    /// <summary>
    /// Builds one CompareDetails entry from a parent table, its comma-separated key columns, and
    /// child tables written as "Table:Keys". For example, "Tekion_RO_VEH:OrderId,VehicleId" becomes
    /// TableName Tekion_RO_VEH with CompareKeys "OrderId,VehicleId". A child string without a colon
    /// throws on the [1] index.
    /// </summary>
    private static object Details(string table, string keys, params string[] children) =>
        new { TableName = table, CompareKeys = keys, Children = children.Select(c => new { TableName = c.Split(':')[0], CompareKeys = c.Split(':')[1] }) };

    /// <summary>Runs the job twice; the second run stores nothing twice. Gives the count of each table's rows.</summary>
    private static Dictionary<string, int> Run(SqlStandIn sql, WebStandIn web, string app, string url, string user, string password, string other, params object[] details)
    {
        // Adds the account the job reads, with values 'C1', app, url, user, password and other in
        // the table's column order. Every count and query below filters on BigId 'C1'.
        sql.Execute("AutoRepairSMS", $"INSERT INTO OnlineSMSLoginInfo VALUES ('C1', '{app}', '{url}', '{user}', '{password}', '{other}')");
        var batch = new BatchRun(web);
        var config = BatchRun.Config(sql, "OnlineSMSScraper", new { ScraperKey = "Scraper." + app, AppName = app, CompareDetails = details });
        // Jobs that fetch over HTTP get WebStandIn's address as their PROXY server. The database
        // jobs pass a null web and get no proxy entry.
        if (web != null) config["PROXY"] = new { Server = web.Url };
        // Only top-level TableName values are collected through dynamic, so child tables are
        // neither counted nor expected in LastUpdateOnlineSms.
        var tables = details.Select(d => ((dynamic)d).TableName).Cast<string>().ToList();
        Dictionary<string, int> Counts() => tables.ToDictionary(t => t, t => sql.Query("AutoRepairSMS", $"SELECT * FROM {t} WHERE BigId = 'C1'").Rows.Count);

        batch.Run(config);
        var first = Counts();
        // The second run reads the same sources again. Equal counts show that the compare keys
        // kept every row already stored from being written twice.
        batch.Run(config);
        Assert.Equal(first, Counts());
        // Both lists are ordered, so the check is on the set of parent table names the job
        // recorded for this app, not on their order.
        Assert.Equal(tables.Order(), sql.Query("AutoRepairSMS", $"SELECT TableName FROM LastUpdateOnlineSms WHERE AppName = '{app}'").AsEnumerable().Select(r => (string)r[0]).Order());
        return first;
    }

    /// <summary>
    /// Pairs alternate arguments as file name and content; for example, Json("a.json", "{}") maps
    /// a.json to {}. An odd count leaves a last chunk of one element, and p[1] then throws.
    /// </summary>
    private static Dictionary<string, string> Json(params string[] pairs) => pairs.Chunk(2).ToDictionary(p => p[0], p => p[1]);

    [Fact]
    public void Tekion()
    {
        using var sql = new SqlStandIn();
        using var web = new WebStandIn(
            "POST https://app.tekioncloud.com/api/loginservice/p/authenticate/password login.json 200 application/json\n" +
            "POST https://app.tekioncloud.com/api/service-module/u/ro/v2/search search.json 200 application/json\n" +
            "GET https://app.tekioncloud.com/api/service-module/u/ro/ro1/job jobs.json 200 application/json", Json(
            "login.json", """{"data":{"loginData":{"dealerId":"d1","tenantName":"t1","access_token":"tok"}}}""",
            "search.json", """{"status":"success","data":{"tableRequest":{"count":1,"hits":[{"id":"ro1","roNo":"100","customerId":"cu1","createdTime":1700000000000,"invoice":{"customerPay":{"totalDiscount":{"amount":5.5}}},"additionalDetail":{"vehicleInfo":{"id":"v1","vin":"1HGCM82633A004352","year":2003,"mileageOut":"12000"}}}]}}}""",
            "jobs.json", """{"status":"success","data":[{"id":"j1","roId":"ro1","concern":"Noise","causes":[{"causeText":"Pads"}],"operations":[{"opcodeDescription":"Brakes","storyLines":[{"text":"Replaced"}]}]}]}"""));

        // Tekion_RO_VEH is compared on the pair OrderId, VehicleId. The test expects exactly one
        // such row, for ro1 with v1.
        var counts = Run(sql, web, "Tekion", "", "u@x.test", "pw", "", Details("Tekion_RO", "Id", "Tekion_Jobs:RoId"), Details("Tekion_Vehicles", "Id", "Tekion_RO_VEH:OrderId,VehicleId"));

        Assert.Equal(1, counts["Tekion_RO"]);
        // The expected mapping is: VehicleId and Mileage from the hit's
        // additionalDetail.vehicleInfo, and TotalDiscount from
        // invoice.customerPay.totalDiscount.amount as a decimal. TenantId and DealerId come from
        // the login answer's tenantName and dealerId, not from the search hit.
        Assert.Equal(["ro1", "v1", 5.5m, "12000", "t1", "d1"], sql.Query("AutoRepairSMS", "SELECT Id, VehicleId, TotalDiscount, Mileage, TenantId, DealerId FROM Tekion_RO").Rows[0].ItemArray);
        // The job description joins the operation's opcodeDescription and the concern, giving
        // "Brakes-Noise" here.
        Assert.Contains("concern: Brakes-Noise", (string)sql.Query("AutoRepairSMS", "SELECT Description FROM Tekion_Jobs WHERE RoId = 'ro1'").Rows[0][0]);
        Assert.Equal(["1HGCM82633A004352", 2003], sql.Query("AutoRepairSMS", "SELECT Vin, Year FROM Tekion_Vehicles").Rows[0].ItemArray);
        Assert.Single(sql.Query("AutoRepairSMS", "SELECT * FROM Tekion_RO_VEH WHERE OrderId = 'ro1' AND VehicleId = 'v1'").Rows);
    }

    [Fact]
    public void ShopMonkey()
    {
        using var sql = new SqlStandIn();
        const string api = "https://api.shopmonkey.cloud/v3";
        // Login and logout both answer with login.json. orders.json reports hasMore false, so one
        // order page is read. Customer, vehicle and services are then fetched by the ids that
        // order o1 names.
        using var web = new WebStandIn(
            $"POST {api}/user/login login.json 200 application/json\nPOST {api}/user/logout login.json 200 application/json\nGET {api}/order?* orders.json 200 application/json\n" +
            $"GET {api}/customer/c1 customer.json 200 application/json\nGET {api}/vehicle/v1 vehicle.json 200 application/json\nGET {api}/order/o1/service services.json 200 application/json", Json(
            "login.json", """{"data":{"token":"t"}}""",
            "orders.json", """{"data":[{"id":"o1","number":7,"__lastRefreshedAt":"2024-05-01T10:00:00","vehicle":{"id":"v1"},"customer":{"id":"c1"}}],"meta":{"hasMore":false,"total":1}}""",
            "customer.json", """{"data":{"id":"c1","firstName":"Ann","emails":[{"email":"a@x.test"}],"phoneNumbers":[{"number":"555"}]}}""",
            "vehicle.json", """{"data":{"id":"v1","vin":"1HGCM82633A004352","year":2003}}""",
            "services.json", """{"data":[{"id":"s1","orderId":"o1","name":"Oil change"}]}"""));

        Run(sql, web, "ShopMonkey", "", "u@x.test", "pw", "", Details("Shopmonkey_Orders", "Id"), Details("Shopmonkey_Customers", "Id", "Shopmonkey_Orders:Id"),
            Details("Shopmonkey_Vehicles", "Id", "Shopmonkey_Orders:Id"), Details("ShopMonkey_Services", "Id", "Shopmonkey_Orders:Id"));

        Assert.Equal(["o1", 7, "v1", "c1", new DateTime(2024, 5, 1, 10, 0, 0)], sql.Query("AutoRepairSMS", "SELECT Id, Number, VehicleId, CustomerId, LastRefreshedAt FROM Shopmonkey_Orders").Rows[0].ItemArray);
        // Email1 and Phone1 take the first entry of the emails and phoneNumbers arrays.
        Assert.Equal(["Ann", "a@x.test", "555"], sql.Query("AutoRepairSMS", "SELECT FirstName, Email1, Phone1 FROM Shopmonkey_Customers").Rows[0].ItemArray);
        Assert.Equal(2003, sql.Query("AutoRepairSMS", "SELECT Year FROM Shopmonkey_Vehicles WHERE Id = 'v1'").Rows[0][0]);
        Assert.Equal("Oil change", sql.Query("AutoRepairSMS", "SELECT Name FROM ShopMonkey_Services WHERE OrderId = 'o1'").Rows[0][0]);
    }

    [Fact]
    public void AllDataOnline()
    {
        using var sql = new SqlStandIn();
        // The document list is a single page with pageCount 1. The detail for document 1 supplies
        // the vehicle, payment, service writer and customer contact data.
        using var web = new WebStandIn(
            "POST https://alldata.test/ADAG/sso/login empty.json 200 application/json\nGET https://alldata.test/ADAG/sso/logout empty.json 200 application/json\n" +
            "GET https://alldata.test/ADAG/shopmgr/documents?* documents.json 200 application/json\nGET https://alldata.test/ADAG/shopmgr/documents/1 detail.json 200 application/json", Json(
            "empty.json", "{}",
            "documents.json", """{"documents":[{"documentId":1,"documentNumber":"RO-1","customerName":"Ann Lee","customerId":11}],"pagination":{"page":0,"pageCount":1,"totalCount":1}}""",
            "detail.json", """{"documentId":1,"customerVehicle":{"customerVehicleId":21,"vehicle":{"vin":"1HGCM82633A004352","year":2003}},"paymentInformation":{"invoiceTotal":120.5},"serviceWriter":{"serviceWriterId":3,"name":"Sam"},"customer":{"customerInfo":{"firstName":"Ann","contactMethods":[{"name":"email","value":"a@x.test"},{"name":"phone","value":"555"}]}}}"""));

        Run(sql, web, "AllDataOnline", "https://alldata.test/shop", "u", "pw", "", Details("AllDataOnline_RO", "DocumentId", "AllDataOnline_Customers:DocumentId", "AllDataOnline_Vehicles:DocumentId"));

        Assert.Equal([1L, "RO-1", 21L, 120.5, 3, "Sam"], sql.Query("AutoRepairSMS", "SELECT DocumentId, DocumentNumber, CustomerVehicleId, InvoiceTotal, ServiceWriterId, ServiceWriterName FROM AllDataOnline_RO").Rows[0].ItemArray);
        // FullName comes from the list's customerName and FirstName from the detail. Email and
        // Phone1 come from contactMethods, chosen by each method's name.
        Assert.Equal(["Ann Lee", "Ann", "a@x.test", "555"], sql.Query("AutoRepairSMS", "SELECT FullName, FirstName, Email, Phone1 FROM AllDataOnline_Customers").Rows[0].ItemArray);
        Assert.Equal(["1HGCM82633A004352", 2003], sql.Query("AutoRepairSMS", "SELECT Vin, Year FROM AllDataOnline_Vehicles").Rows[0].ItemArray);
    }

    [Fact]
    public void AutoFluent()
    {
        using var sql = new SqlStandIn();
        // Seeds a MySQL database named data with two invoices that have different TabsID values.
        // The database is dropped first, so a rerun starts empty.
        using (var conn = new MySqlConnection("Server=127.0.0.1;Port=3306;User ID=elviren;Password=elviren"))
        {
            conn.Open();
            new MySqlCommand("DROP DATABASE IF EXISTS data; CREATE DATABASE data; USE data; CREATE TABLE invoice (TabsID varchar(10), InvoiceNo int, WoDate datetime, Total decimal(10,2));" +
                "INSERT INTO invoice VALUES ('T1', 1, '2024-01-01', 10.5), ('T2', 2, '2024-01-02', 20)", conn).ExecuteNonQuery();
        }

        // Other carries the TabsID 'T1', so the one stored invoice is expected to be the T1 one.
        // No web is passed because this job reads the database at the URL.
        Run(sql, null, "AutoFluent", "127.0.0.1:3306", "elviren", "elviren", "T1", Details("AutoFluent_Invoice", "InvoiceNo"));

        Assert.Equal(["T1", 1, new DateTime(2024, 1, 1), 10.5m], sql.Query("AutoRepairSMS", "SELECT TabsID, InvoiceNo, WoDate, Total FROM AutoFluent_Invoice WHERE BigId = 'C1'").Rows.Cast<DataRow>().Single().ItemArray);
    }

    [Fact]
    public void TireMasterView()
    {
        using var sql = new SqlStandIn();
        // Four lines: order 1 and order 2 at L1, with order 2 having two items, and order 3 at L2.
        sql.Execute("TireMasterView", "CREATE TABLE AAAIntegration (OrderId INT, LocationId NVARCHAR(10), DateOfService DATETIME, Total DECIMAL(18,2), ItemDescription NVARCHAR(50));" +
            "INSERT INTO AAAIntegration VALUES (1, 'L1', '2024-01-01', 10, 'Tire'), (2, 'L1', '2024-01-02', 10, 'Valve'), (2, 'L1', '2024-01-02', 10, 'Tire'), (3, 'L2', '2024-01-02', 5, 'Tire')");

        var counts = Run(sql, null, "TireMasterView", $"127.0.0.1:{sql.Port}", "sa", "sa", "L1", Details("TireMasterView_RepairOrder", "OrderId", "TireMasterView_Items:OrderId,ItemDescription"));

        // Other 'L1' leaves out order 3, and order 2's two lines become one repair order, giving
        // 2. The items table keeps all three L1 lines.
        Assert.Equal(2, counts["TireMasterView_RepairOrder"]);
        Assert.Single(sql.Query("AutoRepairSMS", "SELECT * FROM TireMasterView_RepairOrder WHERE OrderId = 2").Rows);
        Assert.Equal(["Tire", "Tire", "Valve"], sql.Query("AutoRepairSMS", "SELECT ItemDescription FROM TireMasterView_Items ORDER BY ItemDescription").AsEnumerable().Select(r => r[0]));
    }
}
