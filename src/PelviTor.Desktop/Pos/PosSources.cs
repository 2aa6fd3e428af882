/*
 * Reads sales from a configured source. ReadSql and TableSizes work on a read-only SQLite file or
 * on a SQL Server connection opened by Open, while CsvFiles and CsvLines list a folder of exports
 * and parse it into SaleLine objects. Databases and LocalSqlInstances help choose a SQL Server.
 * Every call opens and disposes its own connection, so no state is kept between calls.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PelviTor.Desktop.Receipt;

namespace PelviTor.Desktop.Pos;

/// <summary>Reads the sales sources: a SQLite file, a SQL Server database (read only) or a folder of CSV exports.</summary>
public static class PosSources
{
    private static readonly string[] SystemDatabases = ["master", "tempdb", "model", "msdb"];
    /// <summary>
    /// The keys SaleLine.FromRow reads; CsvLines finds the header position of each one, through
    /// source.Columns when the export names it differently.
    /// </summary>
    private static readonly string[] CsvColumns = ["id", "receipt_id", "code", "name", "qty", "sold_at", "voided"];

    /// <summary>
    /// Registers the code-page encodings so that Encoding.GetEncoding(1256) in CsvLines can find
    /// windows-1256, which .NET Core and later do not load by default.
    /// </summary>
    static PosSources() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static DbConnection Open(PosSource source)
    {
        // Any type other than sqlite is taken as SQL Server, with the stored connection string
        // used as it is; callers dispose the open connection returned.
        DbConnection connection = source.Type == "sqlite"
            ? new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source.File, Mode = SqliteOpenMode.ReadOnly }.ToString())
            : new SqlConnection(source.ConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>The source's query with :after bound to the last id sent; at most <paramref name="limit"/> rows, keyed by column name in any case.</summary>
    public static List<Dictionary<string, object?>> ReadSql(PosSource source, long after, int limit)
    {
        using var connection = Open(source);
        using var command = connection.CreateCommand();
        // :after becomes @after, a parameter name both providers accept; \b leaves a longer name
        // such as :afterX alone.
        command.CommandText = Regex.Replace(source.Query ?? "", @":after\b", "@after");
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@after";
        parameter.Value = after;
        command.Parameters.Add(parameter);
        var rows = new List<Dictionary<string, object?>>();
        using var reader = command.ExecuteReader();
        // Rows past the limit stay unread; PosSyncer asks again from the highest id seen.
        while (rows.Count < limit && reader.Read())
        {
            // Case-insensitive keys let FromRow and the id lookup in PosSyncer find id or ID
            // alike; DBNull is stored as null.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The user databases of a SQL Server.</summary>
    public static List<string> Databases(string connectionString)
    {
        using var connection = new SqlConnection(connectionString);
        connection.Open();
        return connection.GetSchema("Databases").Rows.Cast<DataRow>()
            .Select(r => (string)r["database_name"])
            .Where(n => !SystemDatabases.Contains(n, StringComparer.OrdinalIgnoreCase))
            .OrderBy(n => n).ToList();
    }

    /// <summary>Each table of the source's database with its row count.</summary>
    public static List<(string, long)> TableSizes(PosSource source)
    {
        using var connection = Open(source);
        List<(string Schema, string Name)> tables;
        if (source.Type == "sqlite")
        {
            using var list = connection.CreateCommand();
            list.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            using var reader = list.ExecuteReader();
            tables = [];
            while (reader.Read()) tables.Add(("main", reader.GetString(0)));
        }
        else
        {
            tables = connection.GetSchema("Tables").Rows.Cast<DataRow>()
                .Where(r => (string)r["TABLE_TYPE"] == "BASE TABLE")
                .Select(r => ((string)r["TABLE_SCHEMA"], (string)r["TABLE_NAME"])).ToList();
        }
        var sizes = new List<(string, long)>();
        foreach (var (schema, name) in tables)
        {
            using var count = connection.CreateCommand();
            // Names are bracket-quoted with ] doubled, so a table a]b becomes [a]]b]; SQLite
            // accepts the same brackets.
            count.CommandText = $"SELECT COUNT(*) FROM [{schema}].[{name.Replace("]", "]]")}]";
            // COUNT(*) comes back as Int64 from SQLite and as Int32 from SQL Server, hence
            // Convert.ToInt64.
            sizes.Add((name, Convert.ToInt64(count.ExecuteScalar())));
        }
        return sizes;
    }

    /// <summary>The SQL Server instances installed on this computer, as server names.</summary>
    public static List<string> LocalSqlInstances()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
            // The default instance MSSQLSERVER is reached as localhost, and a named one such as
            // SQLEXPRESS as localhost\SQLEXPRESS; a missing key or any registry error gives an
            // empty list.
            return (key?.GetValue("InstalledInstances") as string[] ?? [])
                .Select(i => i.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "localhost" : "localhost\\" + i).ToList();
        }
        catch (Exception) { return []; }
    }

    /// <summary>The export files in the source's folder, oldest name first.</summary>
    public static List<string> CsvFiles(PosSource source) =>
        Directory.GetFiles(source.Folder!, "*.csv").OrderBy(f => f, StringComparer.Ordinal).ToList();

    /// <summary>The lines of one export: the header is mapped through source.Columns, the text read in source.Encoding.</summary>
    public static List<SaleLine> CsvLines(PosSource source, string file)
    {
        var bytes = File.ReadAllBytes(file);
        string text;
        switch (source.Encoding)
        {
            case "utf-8": text = new UTF8Encoding(false).GetString(bytes); break;
            case "windows-1256": text = Encoding.GetEncoding(1256).GetString(bytes); break;
            // Any other setting tries strict UTF-8 first, which throws on invalid bytes, and then
            // reads the whole file as windows-1256.
            default:
                try { text = new UTF8Encoding(false, true).GetString(bytes); }
                catch (DecoderFallbackException) { text = Encoding.GetEncoding(1256).GetString(bytes); }
                break;
        }
        // GetString keeps a leading BOM, so it is trimmed here; lines split on \n lose a trailing
        // \r and blank lines are skipped, which leaves the header first.
        var rows = text.TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        if (rows.Count == 0) return [];
        // The separator is whichever of comma, semicolon and tab occurs most in the header; ties
        // keep that order, so a header with none of them gives comma.
        var separator = new[] { ',', ';', '\t' }.OrderByDescending(c => rows[0].Count(ch => ch == c)).First();
        var header = Fields(rows[0], separator);
        // Exports in windows-1256 carry Arabic yeh and kaf where the cashier types the Persian letters.
        var index = CsvColumns.ToDictionary(c => c, c =>
            header.FindIndex(h => ReceiptParser.Normalize(h) == ReceiptParser.Normalize(source.Columns?.GetValueOrDefault(c) ?? c)));
        // Each row keeps only the columns found and present in it, so a short row lacks its tail;
        // rows FromRow rejects for a missing id or name are dropped.
        return rows.Skip(1)
            .Select(r => Fields(r, separator))
            .Select(f => SaleLine.FromRow(index.Where(c => c.Value >= 0 && c.Value < f.Count)
                .ToDictionary(c => c.Key, c => (object?)f[c.Value])))
            .OfType<SaleLine>().ToList();
    }

    /// <summary>One CSV line into fields; a quoted field may hold the separator and doubled quotes.</summary>
    private static List<string> Fields(string line, char separator)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == separator && !quoted) { fields.Add(field.ToString().Trim()); field.Clear(); }
            else field.Append(c);
        }
        // The last field is added after the loop, so a trailing separator yields an empty final
        // field; every field is trimmed.
        fields.Add(field.ToString().Trim());
        return fields;
    }
}
