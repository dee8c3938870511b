// T-SQL-ul interogarilor din src/, facut de SQLite: TOP n -> LIMIT n, 0x.. -> X'..', schema dbo., LEFT si
// CONVERT(VARCHAR(n), x, stil) ca functii inregistrate (stilul 2: hex fara 0x).
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

/// <summary>
/// Rewrites T-SQL for SQLite and registers LEFT, VARCHAR and CONVERT on a connection; only the
/// first SELECT TOP becomes a LIMIT, appended at the statement's end.
/// </summary>
internal static class TSql
{
    public static string InSqlite(string sql)
    {
        sql = Regex.Replace(sql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\b0x([0-9A-Fa-f]*)", "X'$1'");
        sql = Regex.Replace(sql, @"\bLEFT\s*\(", "\"LEFT\"(", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd(' ', ';', '\r', '\n') + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    public static void Inregistreaza(SqliteConnection baza)
    {
        baza.CreateFunction("LEFT", (object valoare, long n) => valoare switch
        {
            byte[] octeti => octeti.Take((int)n).ToArray(),
            string text => text[..Math.Min(text.Length, (int)n)],
            _ => (object?)null
        }, true);
        baza.CreateFunction("VARCHAR", (long lungime) => "VARCHAR", true);
        baza.CreateFunction("CONVERT", (object tip, object valoare, long stil) => valoare switch
        {
            byte[] octeti when stil == 2 => Convert.ToHexString(octeti),
            byte[] octeti => System.Text.Encoding.Latin1.GetString(octeti),
            null or DBNull => (object?)null,
            _ => Convert.ToString(valoare, System.Globalization.CultureInfo.InvariantCulture)
        }, true);
    }
}
