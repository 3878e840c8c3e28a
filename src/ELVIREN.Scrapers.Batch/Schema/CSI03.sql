-- The reviews that the review jobs export (the job's TableName).
CREATE TABLE dbo.SMReviews (
    AccountID NVARCHAR(50) NOT NULL,
    CustomerID NVARCHAR(50) NULL,
    SMSite NVARCHAR(50) NULL,
    Name NVARCHAR(200) NULL,
    City NVARCHAR(100) NULL,
    State NVARCHAR(100) NULL,
    Date NVARCHAR(50) NULL,
    Comments NVARCHAR(MAX) NULL,
    Rating NVARCHAR(10) NULL,
    ScrapedOn DATETIME NULL
);
GO
