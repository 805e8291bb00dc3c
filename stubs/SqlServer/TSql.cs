// Stands in for Microsoft SQL Server: turns the service's T-SQL into SQLite's dialect.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public static class TSql
{
    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"MIN_ACTIVE_ROWVERSION\(\)", "(SELECT Value + 1 FROM RowVersion)", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(fnReplication\w+Data)\([^)]*\)", "$1");
        // IF EXISTS is dropped here, so the following statement always runs; SQL Server runs it
        // only when the subquery returns a row.
        sql = Regex.Replace(sql, @"if exists\s*\(select [^)]*\)\s*", "", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"\bTOP\s*\(?\s*(\d+)\s*\)?\s*", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).TrimEnd(' ', ';') + " LIMIT " + top.Groups[1].Value;
        var merge = Regex.Match(sql, @"^MERGE (\S+) AS o USING \((SELECT .*)\) AS n ON o\.Id = n\.Id WHEN MATCHED THEN UPDATE SET (.*) WHEN NOT MATCHED THEN INSERT \((.*)\) VALUES \((.*)\);?$", RegexOptions.Singleline);
        if (merge.Success)
            sql = $"INSERT INTO {merge.Groups[1]} ({merge.Groups[4]}) SELECT {merge.Groups[5]} FROM ({merge.Groups[2]}) AS n WHERE true ON CONFLICT(Id) DO UPDATE SET "
                + Regex.Replace(merge.Groups[3].Value, @"o\.(\w+) = n\.\w+", "$1 = excluded.$1");
        return sql;
    }
}
