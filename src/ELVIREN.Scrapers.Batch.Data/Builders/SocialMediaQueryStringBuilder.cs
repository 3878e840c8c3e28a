/*
 * Builds a SELECT over dbo.SMAccoutsRecurring for one site, with optional customer and lookback
 * filters and a fixed ordering. The text refers to @ScraperName but never adds it to Parameters,
 * so the caller must bind it; only customer values go into Parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELVIREN.Scrapers.Batch.Data.Builders;

internal class SocialMediaQueryStringBuilder
{
    private readonly StringBuilder _builder;
    private readonly Dictionary<string, string> parameters = new();
    private int tabCount;

    private bool customerFiltered = false;
    private string Tab => new string('\t', tabCount);

    public IReadOnlyDictionary<string, string> Parameters => parameters;

    public SocialMediaQueryStringBuilder(string scraperName, int limit)
    {
        _builder = new StringBuilder();

        _builder.Append($"SELECT ");

        if (limit > 0)
        {
            _builder.Append($"TOP {limit} ");
        }

        _builder.AppendLine("*");
        _builder.AppendLine($"FROM dbo.SMAccoutsRecurring l");
        _builder.Append("WHERE SMSite=@ScraperName");
    }

    private string AddParameter(string prefix, string value)
    {
        // Parameters starts empty here, so the first customer is @Customer0.
        var name = $"@{prefix}{parameters.Count}";
        parameters.Add(name, value ?? string.Empty);
        return name;
    }

    public SocialMediaQueryStringBuilder FilterCustomer(string customer, bool includeOrExclude)
    {
        if (string.IsNullOrEmpty(customer)) { return this; }

        var csv = String.Join(", ", customer.Split(',').Select(x => AddParameter("Customer", x.Trim())));

        tabCount++;
        _builder.AppendLine();
        if (includeOrExclude)
        {
            _builder.Append($"{Tab}AND CustomerID IN ({csv})");
            customerFiltered = true;
        }
        else
        {
            _builder.Append($"{Tab}AND CustomerID NOT IN ({csv})");
        }
        tabCount--;
        return this;
    }

    public SocialMediaQueryStringBuilder Lookback(int lookbackDays)
    {
        if (lookbackDays < 1) { return this; }

        // An including customer list switches the lookback off, so FilterCustomer must run first
        // for this skip to happen.
        if(customerFiltered) { return this; }

        tabCount++;
        // Keeps accounts with no Diff or a Diff above the lookback; with 7 days, Diff 5 is dropped
        // and Diff 8 is kept.
        _builder.AppendLine().Append($"{Tab}AND (Diff IS NULL OR Diff > {lookbackDays})");
        tabCount--;
        return this;
    }

    public string Build()
    {
        // Each call appends another ORDER BY, so call Build once; COALESCE puts rows with no Diff
        // ahead of any Diff below 9999.
        _builder.AppendLine().Append("ORDER BY COALESCE(Diff, 9999) DESC");
        return _builder.ToString();
    }
}
