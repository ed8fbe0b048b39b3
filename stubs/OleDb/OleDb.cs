// Stand-in for System.Data.OleDb's Access provider (Microsoft.ACE.OLEDB), which runs on Windows only.
// Only the members the AutoFood code calls: the "Data Source" of the connection string is an SQLite
// file holding the same tables, and the Access SQL sent (TOP n, UCASE, positional '?') is turned into
// SQLite's before Microsoft.Data.Sqlite runs it. Date/time columns come back as DateTime, as from Access.
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbConnection(string connectionString) : IDisposable
{
    private readonly SqliteConnection inner = new(new SqliteConnectionStringBuilder
    {
        DataSource = new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]?.ToString() ?? "",
        Mode = SqliteOpenMode.ReadWrite
    }.ToString());

    public void Open() => inner.Open();

    public OleDbCommand CreateCommand() => new(inner.CreateCommand());

    public void Dispose() => inner.Dispose();
}

public sealed partial class OleDbCommand(SqliteCommand inner) : IDisposable
{
    public string CommandText { get; set; } = "";
    public OleDbParameterCollection Parameters { get; } = new();

    public OleDbDataReader ExecuteReader() => new(Prepare().ExecuteReader());
    public int ExecuteNonQuery() => Prepare().ExecuteNonQuery();
    public object? ExecuteScalar() => Prepare().ExecuteScalar();

    /// <summary>Access → SQLite: "SELECT TOP n" → "LIMIT n", UCASE → UPPER, the n-th '?' → $pn.</summary>
    private SqliteCommand Prepare()
    {
        var sql = UcaseCall().Replace(CommandText, "UPPER(");
        var top = TopClause().Match(sql);
        if (top.Success) sql = TopClause().Replace(sql, "SELECT ", 1) + " LIMIT " + top.Groups[1].Value;
        var text = new StringBuilder();
        var quoted = false;
        var index = 0;
        foreach (var c in sql)
        {
            if (c == '\'') quoted = !quoted;
            if (c == '?' && !quoted) text.Append("$p").Append(++index);
            else text.Append(c);
        }
        inner.CommandText = text.ToString();
        inner.Parameters.Clear();
        for (var i = 0; i < Parameters.Values.Count; i++)
            inner.Parameters.AddWithValue("$p" + (i + 1), Parameters.Values[i] ?? DBNull.Value);
        return inner;
    }

    [GeneratedRegex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase)]
    private static partial Regex TopClause();

    [GeneratedRegex(@"\bUCASE\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex UcaseCall();

    public void Dispose() => inner.Dispose();
}

/// <summary>OLE DB parameters are positional: the names given are ignored, as Access does.</summary>
public sealed class OleDbParameterCollection
{
    internal List<object?> Values { get; } = [];

    public void AddWithValue(string name, object? value) => Values.Add(value);
}

public sealed class OleDbDataReader(SqliteDataReader inner) : IDisposable
{
    public bool Read() => inner.Read();

    public object this[string name]
    {
        get
        {
            var i = inner.GetOrdinal(name);
            var value = inner.GetValue(i);
            return value is string text && inner.GetDataTypeName(i).ToUpperInvariant() is "DATETIME" or "DATE" or "TIME"
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : value;
        }
    }

    public void Dispose() => inner.Dispose();
}
