// Stand-in for SQL Server and Microsoft.Data.SqlClient (the package does not restore for net48 here and there is
// no SQL Server): only the members the project calls. A server is a folder under the folder that the environment
// variable PELVITOR_SQLSERVER_ROOT names ('\' in the server name becomes '_'), a database is the SQLite file
// <name>.db in it, and the SELECTs run as they are through Microsoft.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public enum ApplicationIntent { ReadWrite = 0, ReadOnly = 1 }

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }

    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    /// <summary>
    /// Keys are found only under these spellings, so Server= or Database= leave the values empty
    /// here, unlike SqlClient, which accepts those synonyms.
    /// </summary>
    private string Get(string key) => TryGetValue(key, out var v) ? Convert.ToString(v) ?? "" : "";

    public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Get("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public bool IntegratedSecurity { get => Get("Integrated Security").ToLowerInvariant() is "true" or "sspi" or "yes"; set => this["Integrated Security"] = value; }
    public string UserID { get => Get("User ID"); set => this["User ID"] = value; }
    public string Password { get => Get("Password"); set => this["Password"] = value; }
    public bool TrustServerCertificate { get => Get("Trust Server Certificate") == "True"; set => this["Trust Server Certificate"] = value; }
    public int ConnectTimeout { get => int.TryParse(Get("Connect Timeout"), out var t) ? t : 15; set => this["Connect Timeout"] = value; }
    public string ApplicationName { get => Get("Application Name"); set => this["Application Name"] = value; }
    public ApplicationIntent ApplicationIntent
    {
        get => Enum.TryParse<ApplicationIntent>(Get("Application Intent"), out var i) ? i : ApplicationIntent.ReadWrite;
        set => this["Application Intent"] = value.ToString();
    }
}

public sealed class SqlException(string message, int number) : DbException(message)
{
    public int Number { get; } = number;
}

public sealed class SqlConnection(string? connectionString) : DbConnection
{
    private SqliteConnection? database;

    public override string ConnectionString { get; set; } = connectionString ?? "";
    public override string Database => new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
    public override string DataSource => new SqlConnectionStringBuilder(ConnectionString).DataSource;
    /// <summary>
    /// A fixed version text here; SqlClient reports the version the server sends.
    /// </summary>
    public override string ServerVersion => "16.0 (SQLite " + (database?.ServerVersion ?? "") + ")";
    public override ConnectionState State => database?.State ?? ConnectionState.Closed;

    private string ServerFolder =>
        Path.Combine(Environment.GetEnvironmentVariable("PELVITOR_SQLSERVER_ROOT") ?? "", DataSource.Replace('\\', '_'));

    public override void Open()
    {
        if (DataSource.Length == 0 || !Directory.Exists(ServerFolder))
            throw new SqlException($"A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server '{DataSource}' was not found.", 53);
        var file = Path.Combine(ServerFolder, Database + ".db");
        if (Database.Length > 0 && !Database.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(file))
            throw new SqlException($"Cannot open database \"{Database}\" requested by the login. The login failed.", 4060);
        database = new SqliteConnection(File.Exists(file) ? "Data Source=" + file + ";Mode=ReadOnly" : "Data Source=:memory:");
        database.Open();
    }

    public override void Close() => database?.Close();

    /// <summary>
    /// Throws in this stub; SqlClient switches the open connection to the named database.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    /// <summary>
    /// Throws here, where SqlClient begins a transaction on the server.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    protected override DbCommand CreateDbCommand() =>
        (database ?? throw new InvalidOperationException("The connection is not open.")).CreateCommand();

    /// <summary>"Databases": the .db files of the server's folder; "Tables": the tables and views of this database.</summary>
    public override DataTable GetSchema(string collectionName)
    {
        var table = new DataTable(collectionName);
        if (collectionName == "Databases")
        {
            // Only database_name is filled here; the SqlClient Databases collection also has dbid
            // and create_date.
            table.Columns.Add("database_name");
            foreach (var file in Directory.GetFiles(ServerFolder, "*.db").OrderBy(f => f))
                table.Rows.Add(Path.GetFileNameWithoutExtension(file));
            return table;
        }
        if (collectionName != "Tables") throw new ArgumentException("The requested collection is not defined.", nameof(collectionName));
        foreach (var column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
            table.Columns.Add(column);
        using var command = CreateDbCommand();
        command.CommandText = "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            table.Rows.Add(Database, "main", reader.GetString(0), reader.GetString(1) == "table" ? "BASE TABLE" : "VIEW");
        return table;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) database?.Dispose();
        base.Dispose(disposing);
    }
}
