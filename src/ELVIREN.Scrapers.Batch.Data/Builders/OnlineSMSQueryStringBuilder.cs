/*
 * Builds a parameterized SELECT over dbo.OnlineSMSLoginInfo for one app and collects each value as
 * a named parameter that the caller must attach to the command. The constructor writes the base
 * query, FilterCustomer and FilterTables append AND clauses, and Build returns the text. An
 * including customer filter makes a later FilterTables add nothing, so FilterCustomer has to be
 * called first for that rule to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELVIREN.Scrapers.Batch.Data.Builders;

internal class OnlineSMSQueryStringBuilder
{
    private readonly StringBuilder _builder;
    private readonly Dictionary<string, string> parameters = new();
    private int tabCount;

    private bool customerFiltered = false;
    private string Tab => new string('\t', tabCount);

    public IReadOnlyDictionary<string, string> Parameters => parameters;

    /// <summary>
    /// A limit of 0 or less leaves out TOP, so all matching rows come back.
    /// </summary>
    public OnlineSMSQueryStringBuilder(string appName, int limit)
    {
        _builder = new StringBuilder();

        _builder.Append($"SELECT ");

        if(limit > 0)
        {
            _builder.Append($"TOP {limit} ");
        }

        _builder.AppendLine("*");
        _builder.AppendLine($"FROM dbo.OnlineSMSLoginInfo l");
        _builder.Append("WHERE AppName=@AppName");
        parameters.Add("@AppName", appName ?? string.Empty);
    }

    private string AddParameter(string prefix, string value)
    {
        // Names stay unique because the count grows with each add; after @AppName, the first
        // customer becomes @Customer1.
        var name = $"@{prefix}{parameters.Count}";
        parameters.Add(name, value ?? string.Empty);
        return name;
    }

    public OnlineSMSQueryStringBuilder FilterCustomer(string customer, bool includeOrExclude)
    {
        if (string.IsNullOrEmpty(customer)) { return this; }

        // Each comma-separated entry is trimmed and bound on its own, so "A, B" as the first
        // filter yields IN (@Customer1, @Customer2).
        var csv = String.Join(", ", customer.Split(',').Select(x => AddParameter("Customer", x.Trim())));

        tabCount++;
        _builder.AppendLine();
        if (includeOrExclude)
        {
            _builder.Append($"{Tab}AND CustomerID IN ({csv})");
        }
        else
        {
            _builder.Append($"{Tab}AND CustomerID NOT IN ({csv})");
        }
        tabCount--;

        if (includeOrExclude)
        {
            customerFiltered = true;
        }

        return this;
    }


    public OnlineSMSQueryStringBuilder FilterTables(ICollection<string> tableNames, int lookbackDays)
    {
        // An empty table list, a lookback below one day or an earlier including customer filter
        // leaves the query unchanged.
        if (tableNames.Count == 0) { return this; }

        if(lookbackDays < 1) { return this; }

        if (customerFiltered) { return this; }

        tabCount++;
        _builder.AppendLine();
        _builder.AppendLine($"{Tab}AND");
        _builder.AppendLine($"{Tab}(");
        bool first = true;
        // One NOT EXISTS is written per table and joined with OR, so a customer is kept when any
        // table lacks an update younger than lookbackDays; with lookbackDays 3, an update 2 days
        // old gives DateDiff 2 < 3 and rules that table out.
        foreach (var table in tableNames)
        {
            tabCount++;
            _builder.Append($"{Tab}");
            if (!first)
            {
                _builder.Append("OR ");
            }

            _builder.AppendLine("NOT EXISTS");
            _builder.AppendLine($"{Tab}(");
            tabCount++;
            _builder.AppendLine($"{Tab}SELECT 1");
            _builder.AppendLine($"{Tab}FROM dbo.LastUpdateOnlineSms last");
            _builder.AppendLine($"{Tab}WHERE l.CustomerID = last.BigID");
            tabCount++;
            _builder.AppendLine($"{Tab}AND last.TableName = {AddParameter("Table", table)}");
            _builder.AppendLine($"{Tab}AND DateDiff(DAY, LastUpdatedOn, GETDATE()) < {lookbackDays}");
            tabCount -= 2;
            _builder.AppendLine($"{Tab})");
            tabCount--;
            first = false;
        }

        _builder.Append($"\t)");
        tabCount--;

        return this;
    }

    public string Build()
    {
        return _builder.ToString();
    }
}
