// The T-SQL that the ELVIREN batch sends, turned into SQLite's, and values between the two.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public static class Sql
{
    private const RegexOptions I = RegexOptions.IgnoreCase;

    /// <summary>Splits on the semicolons outside quotes; empty statements are dropped.</summary>
    public static List<string> Split(string text)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        char? quote = null;
        foreach (var c in text)
        {
            if (quote == null && c == ';') { parts.Add(current.ToString()); current.Clear(); continue; }
            if (quote == null && c is '\'' or '"') quote = c;
            else if (quote == c) quote = null;
            current.Append(c);
        }
        parts.Add(current.ToString());
        return parts.Where(p => p.Trim().Length > 0).ToList();
    }

    /// <summary>A table name without its database, schema and brackets: [dbo].[X], dbo.X, MD.dbo.X give X.</summary>
    public static string Name(string name) => name.Split('.').Last().Trim('[', ']');

    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"(\[?\w+\]?\.)?\[?dbo\]?\.", "", I);
        sql = Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\b", "DELETE FROM", I);
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", I);
        sql = Regex.Replace(sql, @"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "", I);
        // The first DATEDIFF argument, the datepart, is ignored: the result is always whole days
        // between the two dates, where SQL Server counts boundaries of the given part, such as
        // months.
        sql = ReplaceCalls(sql, "DateDiff", a => $"CAST(julianday(date({a[2]})) - julianday(date({a[1]})) AS INTEGER)");
        sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", I);
        sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY", "LIMIT $2 OFFSET $1", I);
        var top = Regex.Match(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", I);
        if (top.Success)
        {
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT") + " LIMIT " + top.Groups[1].Value;
        }
        return sql;
    }

    /// <summary>Replaces each call of the function, its arguments split at the commas outside parentheses.</summary>
    private static string ReplaceCalls(string sql, string function, Func<string[], string> replace)
    {
        Match m;
        while ((m = Regex.Match(sql, $@"\b{function}\s*\(", I)).Success)
        {
            var args = new List<string>();
            var depth = 0;
            var start = m.Index + m.Length;
            var i = start;
            for (; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && depth-- == 0) break;
                else if (sql[i] == ',' && depth == 0) { args.Add(sql[start..i].Trim()); start = i + 1; }
            }
            args.Add(sql[start..i].Trim());
            sql = sql[..m.Index] + replace([.. args]) + sql[(i + 1)..];
        }
        return sql;
    }

    /// <summary>A result column's TDS type: from its declared SQLite type, else from its values.</summary>
    public static Column ColumnOf(string name, string declared, IEnumerable<object> values)
    {
        var d = (declared ?? "").ToUpperInvariant();
        if (d.Contains("BIGINT")) return new(name, Kind.BigInt);
        if (d.Contains("INT")) return new(name, Kind.Int);
        if (d.Contains("BIT") || d.Contains("BOOL")) return new(name, Kind.Bit);
        if (d.Contains("DEC") || d.Contains("NUMERIC") || d.Contains("MONEY"))
        {
            var scale = Regex.Match(d, @",\s*(\d+)");
            // DECIMAL or NUMERIC declared without a scale gets scale 2 here, where SQL Server's
            // default scale is 0.
            return new(name, Kind.Decimal, (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : d.Contains("MONEY") ? 4 : 2));
        }
        if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUBLE")) return new(name, Kind.Float);
        if (d.Contains("DATE") || d.Contains("TIME")) return new(name, Kind.DateTime);
        if (d.Length > 0 && d != "BLOB") return new(name, Kind.NVarChar);

        var value = values.FirstOrDefault(v => v is not null and not DBNull);
        return value switch
        {
            long l when values.All(v => v is not long n || n is >= int.MinValue and <= int.MaxValue) => new(name, Kind.Int),
            long => new(name, Kind.BigInt),
            double => new(name, Kind.Float),
            byte[] => new(name, Kind.Binary),
            _ => new(name, Kind.NVarChar),
        };
    }

    /// <summary>
    /// Decimals are stored as doubles, so they lose the exactness SQL Server keeps for decimal
    /// values.
    /// </summary>
    public static object ToSqlite(object value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        _ => value,
    };

    public static object FromSqlite(object value, Kind kind)
    {
        if (value is null or DBNull) return DBNull.Value;
        try
        {
            return kind switch
            {
                Kind.DateTime => value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : DateTime.FromOADate(Convert.ToDouble(value) - 2415018.5),
                Kind.Int or Kind.BigInt or Kind.Bit when value is string s => long.Parse(s, CultureInfo.InvariantCulture),
                _ => value,
            };
        }
        catch (FormatException)
        {
            return DBNull.Value;
        }
    }
}
