-- Shop-system accounts, what each job updated last, the VINs to decode and the shop-system tables.
CREATE TABLE dbo.OnlineSMSLoginInfo (
    CustomerID NVARCHAR(50) NOT NULL,
    AppName NVARCHAR(50) NOT NULL,
    URL NVARCHAR(1000) NULL,
    Username NVARCHAR(200) NULL,
    Password NVARCHAR(200) NULL,
    Other NVARCHAR(200) NULL
);
GO
CREATE TABLE dbo.LastUpdateOnlineSms (
    AppName NVARCHAR(50) NOT NULL,
    BigID NVARCHAR(50) NOT NULL,
    TableName NVARCHAR(100) NOT NULL,
    LastUpdatedOn DATETIME NULL
);
GO
CREATE TABLE dbo.VinsToDecode (Vin NVARCHAR(17) NOT NULL, vin8 NVARCHAR(8) NOT NULL, vin10 NVARCHAR(1) NOT NULL);
GO
CREATE TABLE dbo.ACES_Vin8_FromAPI (
    year INT NULL,
    Amake NVARCHAR(100) NULL,
    Amodel NVARCHAR(100) NULL,
    Asubmodel NVARCHAR(100) NULL,
    Vin8 NVARCHAR(8) NOT NULL,
    Vin10 NVARCHAR(1) NOT NULL,
    Success BIT NOT NULL
);
GO
-- ACES_V8_Missing_Vins: the VINs whose Vin8/Vin10 pair has not been decoded yet (a stored procedure on SQL Server)
CREATE VIEW dbo.ACES_V8_Missing_Vins AS
SELECT MIN(v.Vin) AS Vin, v.vin8, v.vin10
FROM dbo.VinsToDecode v
WHERE NOT EXISTS (SELECT 1 FROM dbo.ACES_Vin8_FromAPI a WHERE a.Vin8 = v.vin8 AND a.Vin10 = v.vin10)
GROUP BY v.vin8, v.vin10;
GO
CREATE TABLE dbo.Tekion_RO (BigId NVARCHAR(50), Id NVARCHAR(50), RoNo NVARCHAR(50), Status NVARCHAR(50), CustomerId NVARCHAR(50), VehicleId NVARCHAR(50), CreatedTime BIGINT, TotalDiscount DECIMAL(18,2), Mileage NVARCHAR(20), TenantId NVARCHAR(50), DealerId NVARCHAR(50));
CREATE TABLE dbo.Tekion_Jobs (BigId NVARCHAR(50), Id NVARCHAR(50), RoId NVARCHAR(50), Concern NVARCHAR(MAX), Description NVARCHAR(MAX));
CREATE TABLE dbo.Tekion_Vehicles (BigId NVARCHAR(50), Id NVARCHAR(50), Vin NVARCHAR(17), Make NVARCHAR(50), Model NVARCHAR(50), Year INT);
CREATE TABLE dbo.Tekion_RO_VEH (BigId NVARCHAR(50), OrderId NVARCHAR(50), VehicleId NVARCHAR(50));
CREATE TABLE dbo.Tekion_Customers (BigId NVARCHAR(50), Id NVARCHAR(50), FirstName NVARCHAR(100), LastName NVARCHAR(100), Email NVARCHAR(200));
CREATE TABLE dbo.AllDataOnline_RO (BigId NVARCHAR(50), DocumentId BIGINT, DocumentNumber NVARCHAR(50), Status NVARCHAR(50), UpdateDate NVARCHAR(50), CustomerVehicleId BIGINT, DueBalance FLOAT, InvoiceTotal FLOAT, PaidToDate FLOAT, RefundedToDate FLOAT, ServiceWriterId INT, ServiceWriterName NVARCHAR(100), TechnicianId INT, TechnicianName NVARCHAR(100));
CREATE TABLE dbo.AllDataOnline_Customers (BigId NVARCHAR(50), CustomerId BIGINT, FullName NVARCHAR(200), FirstName NVARCHAR(100), LastName NVARCHAR(100), Email NVARCHAR(200), Phone1 NVARCHAR(50), Phone2 NVARCHAR(50), Phone3 NVARCHAR(50));
CREATE TABLE dbo.AllDataOnline_Vehicles (BigId NVARCHAR(50), CustomerVehicleId BIGINT, Vin NVARCHAR(17), Year INT, Make NVARCHAR(50), Model NVARCHAR(50));
CREATE TABLE dbo.Shopmonkey_Orders (BigId NVARCHAR(50), Id NVARCHAR(50), Number INT, Status NVARCHAR(50), VehicleId NVARCHAR(50), CustomerId NVARCHAR(50), TotalCostCents BIGINT, LastRefreshedAt DATETIME);
CREATE TABLE dbo.Shopmonkey_Customers (BigId NVARCHAR(50), Id NVARCHAR(50), FirstName NVARCHAR(100), LastName NVARCHAR(100), Email1 NVARCHAR(200), Email2 NVARCHAR(200), Email3 NVARCHAR(200), Email4 NVARCHAR(200), Phone1 NVARCHAR(50), Phone2 NVARCHAR(50), Phone3 NVARCHAR(50), Phone4 NVARCHAR(50));
CREATE TABLE dbo.Shopmonkey_Vehicles (BigId NVARCHAR(50), Id NVARCHAR(50), Vin NVARCHAR(17), Year INT, Make NVARCHAR(50), Model NVARCHAR(50));
CREATE TABLE dbo.ShopMonkey_Services (BigId NVARCHAR(50), Id NVARCHAR(50), OrderId NVARCHAR(50), Name NVARCHAR(200), TotalCostCents BIGINT);
CREATE TABLE dbo.AutoFluent_Invoice (BigId NVARCHAR(50), TabsID NVARCHAR(50), InvoiceNo INT, WoDate DATETIME, Total DECIMAL(18,2));
CREATE TABLE dbo.AutoFluent_Customer (BigId NVARCHAR(50), TabsID NVARCHAR(50), CustNo INT, Name NVARCHAR(200), Modified DATETIME);
CREATE TABLE dbo.AutoFluent_Vehicle (BigId NVARCHAR(50), VehicleNo INT, Vin NVARCHAR(17), LastDate DATETIME);
CREATE TABLE dbo.TireMasterView_RepairOrder (BigId NVARCHAR(50), OrderId INT, LocationId NVARCHAR(50), DateOfService DATETIME, Total DECIMAL(18,2));
CREATE TABLE dbo.TireMasterView_Items (BigId NVARCHAR(50), OrderId INT, ItemDescription NVARCHAR(200));
CREATE TABLE dbo.TireMasterView_Vehicle (BigId NVARCHAR(50), OrderId INT, Vin NVARCHAR(17));
CREATE TABLE dbo.TireMasterView_Customer (BigId NVARCHAR(50), OrderId INT, CustomerName NVARCHAR(200));
GO
