// Stand-in for SQL Server: turns the T-SQL forms that the service sends into PostgreSQL.
// What PostgreSQL can define itself (getdate, dateadd, convert_int, bit operators) is in schema.sql.
using System.Text.RegularExpressions;

static class Dialect
{
    const RegexOptions I = RegexOptions.IgnoreCase;

    // Returns the PostgreSQL text with $1..$n in place of the @names, which are added to parameters in that order.
    public static string Translate(string sql, List<string> parameters)
    {
        string limit = "";
        Match top = Regex.Match(sql, @"^\s*select\s+top\s*\(?\s*(\d+)\s*\)?", I);
        if (top.Success)
        {
            limit = " limit " + top.Groups[1].Value;
            sql = "select " + sql.Substring(top.Length).TrimEnd().TrimEnd(';');
        }
        // the table hint (UPDLOCK, HOLDLOCK) holds the table against the others that read it so, and against its writers,
        // until the transaction ends
        Match hint = Regex.Match(sql, @"\bfrom\s+(\w+)\s+with\s*\(\s*updlock\s*,\s*holdlock\s*\)", I);
        if (hint.Success)
        {
            string table = hint.Groups[1].Value;
            sql = $"lock table {table} in share row exclusive mode; " + sql.Remove(hint.Index, hint.Length).Insert(hint.Index, "from " + table);
        }
        // LIKE with a bracket class, such as '%[a-zA-Z]%', is SQL's SIMILAR TO
        sql = Regex.Replace(sql, @"\blike(\s*'[^']*\[[^']*')", "similar to$1", I);

        string[] parts = Regex.Split(sql, @"('(?:[^']|'')*')");
        for (int i = 0; i < parts.Length; i += 2) // even parts are outside string literals
        {
            string p = parts[i];
            p = Regex.Replace(p, @"\blike\b", "ilike", I); // SQL Server's default collation ignores case
            p = Regex.Replace(p, @"(\w+)\s*([+-])=", "$1 = $1 $2 ");
            p = Regex.Replace(p, @"\bdateadd\s*\(\s*(\w+)\s*,", "dateadd('$1',", I);
            p = Regex.Replace(p, @"\bconvert\s*\(\s*int\s*,", "convert_int(", I);
            p = Regex.Replace(p, @"@(\w+)", m =>
            {
                string name = m.Groups[1].Value.ToLowerInvariant();
                int index = parameters.IndexOf(name);
                if (index < 0)
                {
                    parameters.Add(name);
                    index = parameters.Count - 1;
                }
                return "$" + (index + 1);
            });
            parts[i] = p;
        }
        return string.Concat(parts) + limit;
    }
}
