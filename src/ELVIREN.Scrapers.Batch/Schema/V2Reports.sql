-- The social media accounts that the review jobs scrape, with their status and when they were scraped last.
CREATE TABLE dbo.AcnmSMLoginInfo (
    AccID NVARCHAR(50) NOT NULL,
    CustomerID NVARCHAR(50) NOT NULL,
    SMSite NVARCHAR(50) NOT NULL,
    Url NVARCHAR(1000) NOT NULL,
    Layout NVARCHAR(20) NULL,
    Status NVARCHAR(20) NULL,
    LastScrapedOn DATETIME NULL
);
GO
CREATE VIEW dbo.SMAccoutsRecurring AS
SELECT AccID AS AccountId, CustomerID, SMSite, Url, Layout, Status, LastScrapedOn,
       DateDiff(DAY, LastScrapedOn, GETDATE()) AS Diff
FROM dbo.AcnmSMLoginInfo;
GO
