/*
 * Checks the SQL text and the parameters produced by the two query builders. Each builder takes a
 * site or app name and a row limit, where 0 gives plain SELECT * without TOP. Chained filter calls
 * add customer and lookback conditions. Naming customers to include removes the lookback
 * condition.
 */
using ELVIREN.Scrapers.Batch.Data.Builders;

namespace ELVIREN.Tests;

public class QueryBuilderTests
{
    [Fact]
    public void OnlineSMS_query_filters_customers_and_looks_back_unless_customers_are_named()
    {
        var looked = new OnlineSMSQueryStringBuilder("Tekion", 10).FilterTables(["Tekion_RO", "Tekion_Jobs"], 3);
        var sql = looked.Build();
        Assert.StartsWith("SELECT TOP 10 *", sql);
        Assert.Contains("OR NOT EXISTS", sql);
        Assert.Contains("DateDiff(DAY, LastUpdatedOn, GETDATE()) < 3", sql);
        // The parameters are the app name followed by the table names, in the order they were
        // given.
        Assert.Equal(["Tekion", "Tekion_RO", "Tekion_Jobs"], looked.Parameters.Values);

        var excluded = new OnlineSMSQueryStringBuilder("Tekion", 0).FilterCustomer("C1, C2", false).FilterTables(["Tekion_RO"], 3).Build();
        Assert.Contains("AND CustomerID NOT IN (@Customer1, @Customer2)", excluded);
        Assert.Contains("NOT EXISTS", excluded);

        var included = new OnlineSMSQueryStringBuilder("Tekion", 0).FilterCustomer("C1", true).FilterTables(["Tekion_RO"], 3).Build();
        Assert.StartsWith("SELECT *", included);
        Assert.Contains("AND CustomerID IN (@Customer1)", included);
        Assert.DoesNotContain("EXISTS", included);
        // A lookback of 0 days adds no EXISTS clause.
        Assert.DoesNotContain("EXISTS", new OnlineSMSQueryStringBuilder("Tekion", 0).FilterTables(["Tekion_RO"], 0).Build());
    }

    [Fact]
    public void SocialMedia_query_looks_back_unless_customers_are_named()
    {
        var all = new SocialMediaQueryStringBuilder("Google", 5).Lookback(7).Build();
        Assert.Contains("TOP 5 *", all);
        Assert.Contains("AND (Diff IS NULL OR Diff > 7)", all);
        // Descending on COALESCE(Diff, 9999) puts accounts with no Diff first, then the ones with
        // the largest Diff.
        Assert.EndsWith("ORDER BY COALESCE(Diff, 9999) DESC", all);

        var named = new SocialMediaQueryStringBuilder("Google", 0).FilterCustomer("C1,C2", true);
        var sql = named.Lookback(7).Build();
        Assert.Contains("AND CustomerID IN (@Customer0, @Customer1)", sql);
        Assert.DoesNotContain("Diff >", sql);
        Assert.Equal(["C1", "C2"], named.Parameters.Values);
    }
}
