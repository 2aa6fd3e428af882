using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace PelviTor.Desktop.Tests;

public class SourceTests : Fixture
{
    /// <summary>
    /// Both queries alias their columns to the names SaleLine.FromRow reads, and filter and order
    /// on the id, with :after as the last id already taken.
    /// </summary>
    public const string SqliteQuery = "SELECT l.line_id AS id, l.receipt_id, l.item_code AS code, l.item_name AS name, l.qty, l.created_at AS sold_at, l.voided\r\nFROM receipt_lines l WHERE l.line_id > :after ORDER BY l.line_id LIMIT 5000";
    /// <summary>
    /// Name and the voided flag come from joined tables. Unlike the SQLite query, there is no row
    /// cap.
    /// </summary>
    public const string MssqlQuery = "SELECT d.ID AS id, d.FactorID AS receipt_id, d.KalaCode AS code, k.Name AS name, d.Count AS qty, f.Date AS sold_at, f.IsCanceled AS voided\r\nFROM FactorDetail d JOIN Factor f ON f.ID = d.FactorID JOIN Kala k ON k.Code = d.KalaCode\r\nWHERE d.ID > :after ORDER BY d.ID";

    public static string Database(string file, string sql)
    {
        // Pooling=False lets the file close when the connection is disposed, so the folder can be
        // deleted when the test ends.
        using var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
        return file;
    }

    /// <summary>
    /// Three lines: two on R1, and a voided one on R2 dated in the solar calendar.
    /// </summary>
    public static string PosDatabase(string file) => Database(file,
        "CREATE TABLE receipt_lines (line_id INTEGER PRIMARY KEY, receipt_id TEXT, item_code TEXT, item_name TEXT, qty REAL, created_at TEXT, voided INTEGER);" +
        "INSERT INTO receipt_lines VALUES (1, 'R1', 'L', 'لاته', 2, '2024-08-02 14:30', 0), (2, 'R1', 'E', 'اسپرسو', 1, '2024-08-02 14:30', 0), (3, 'R2', 'C', 'چای', 3, '1403/5/12 15:00', 1);");

    [Fact]
    public void FromRow_reads_columns_in_any_case_and_drops_lines_without_id_or_name()
    {
        // The keys differ in case from the aliases, qty is in Persian digits and voided is an
        // integer.
        var line = SaleLine.FromRow(new Dictionary<string, object?> { ["ID"] = 7L, ["Name"] = "لاته", ["QTY"] = "۲", ["Voided"] = 1L, ["sold_at"] = "2024-08-02 14:30" })!;
        Assert.Equal(("7", "لاته", 2m, true), (line.ExternalId, line.Name, line.Qty, line.Voided));
        Assert.StartsWith("2024-08-02T14:30:00", line.SoldAt);

        // An unreadable quantity keeps the line with 0 rather than dropping it.
        Assert.Equal(0m, SaleLine.FromRow(new Dictionary<string, object?> { ["id"] = 1, ["name"] = "چای", ["qty"] = "دو" })!.Qty);
        // Without a name, or without an id, there is no line.
        Assert.Null(SaleLine.FromRow(new Dictionary<string, object?> { ["id"] = 1, ["qty"] = 2 }));
        Assert.Null(SaleLine.FromRow(new Dictionary<string, object?> { ["name"] = "چای", ["qty"] = 2 }));
    }

    [Fact]
    public void ParseSoldAt_takes_solar_and_gregorian_dates_and_refuses_the_unreadable()
    {
        // Persian digits are accepted; 1403/5/12 in the solar calendar is 2 August 2024.
        var solar = DateTime.Parse(SaleLine.ParseSoldAt("۱۴۰۳/۵/۱۲ 14:30"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.Equal(new DateTime(2024, 8, 2, 14, 30, 0), solar);
        Assert.StartsWith("2024-08-02T09:05:00", SaleLine.ParseSoldAt("2024-08-02 09:05"));
        Assert.StartsWith("2024-08-02T00:00:00", SaleLine.ParseSoldAt("2024/8/2"));
        // Month 13 does not exist, so the date is refused rather than rolled over.
        Assert.Null(SaleLine.ParseSoldAt("1403/13/40 10:00"));
        Assert.Null(SaleLine.ParseSoldAt("دیروز"));
        Assert.Null(SaleLine.ParseSoldAt(" "));
    }

    [Fact]
    public void ReadSql_binds_after_and_lists_sqlite_tables_with_counts()
    {
        var source = new PosSource { Type = "sqlite", File = PosDatabase(Path.Combine(Dir, "pos.db")), Query = SqliteQuery };

        var rows = PosSources.ReadSql(source, 1, 20);

        // The key is looked up as NAME while the query says name, so row keys ignore case.
        Assert.Equal(["اسپرسو", "چای"], rows.Select(r => (string)r["NAME"]!));
        Assert.Single(PosSources.ReadSql(source, 0, 1));
        Assert.Equal([("receipt_lines", 3L)], PosSources.TableSizes(source));
    }

    [Fact]
    public void Missing_sqlite_file_is_an_error_and_not_a_new_empty_database()
    {
        var source = new PosSource { Type = "sqlite", File = Path.Combine(Dir, "missing.db"), Query = SqliteQuery };
        // Opening must not create the file, or a wrong path would look like a till with no sales.
        Assert.Throws<SqliteException>(() => PosSources.ReadSql(source, 0, 20));
        Assert.False(File.Exists(source.File));
    }

    [Fact]
    public void CsvLines_maps_the_header_and_reads_windows_1256_exports()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "csv"));
        var file = Path.Combine(Dir, "csv", "sales-1.csv");
        // Code page 1256 is only available in .NET once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Written as a 1256 till writes it: Arabic yeh and kaf.
        File.WriteAllText(file, "رديف;كالا;تعداد;فاكتور\r\n1;\"لاته; بزرگ\";2;F1\r\n2;چاي;1;F1\r\n;بي شماره;1;F2\r\n", Encoding.GetEncoding(1256));
        // The column map uses Persian yeh and kaf, so the header has to match across both forms.
        // The quoted name keeps its semicolon, and the row with an empty id is dropped.
        var columns = new Dictionary<string, string> { ["id"] = "ردیف", ["name"] = "کالا", ["qty"] = "تعداد", ["receipt_id"] = "فاکتور" };

        foreach (var encoding in new[] { "auto", "windows-1256" })
        {
            var lines = PosSources.CsvLines(new PosSource { Type = "csv-folder", Folder = Path.GetDirectoryName(file), Columns = columns, Encoding = encoding }, file);
            // Values keep their Arabic letters; only header matching treats the two forms as one.
            Assert.Equal([("1", "لاته; بزرگ", 2m, "F1"), ("2", "چاي", 1m, "F1")], lines.Select(l => (l.ExternalId, l.Name, l.Qty, l.ReceiptId!)));
        }
    }

    [Fact]
    public void Sql_server_lists_its_databases_and_their_tables_with_counts()
    {
        // With this root set, the server localhost\SQLEXPRESS is looked up as the folder
        // localhost_SQLEXPRESS under it, and each .db file there counts as one database.
        Environment.SetEnvironmentVariable("PELVITOR_SQLSERVER_ROOT", Dir);
        var server = Path.Combine(Dir, "localhost_SQLEXPRESS");
        Directory.CreateDirectory(server);
        MssqlDatabase(Path.Combine(server, "Hesabdari.db"));
        string Connection(string server, string db) => new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = db, IntegratedSecurity = true }.ConnectionString;

        // Asked through master, only the user database comes back.
        Assert.Equal(["Hesabdari"], PosSources.Databases(Connection("localhost\\SQLEXPRESS", "master")));
        var source = new PosSource { Type = "mssql", ConnectionString = Connection("localhost\\SQLEXPRESS", "Hesabdari"), Query = MssqlQuery };
        // Table order is not fixed, so the tables are sorted before comparing.
        Assert.Equal([("Factor", 2L), ("FactorDetail", 3L), ("Kala", 2L)], PosSources.TableSizes(source).OrderBy(t => t.Item1));
    }

    /// <summary>
    /// Kala has 2 rows and Factor has 2, with invoice 11 cancelled. FactorDetail has 3 lines, one
    /// of them on invoice 11.
    /// </summary>
    public static string MssqlDatabase(string file) => Database(file,
        "CREATE TABLE Kala (Code INTEGER, Name TEXT); CREATE TABLE Factor (ID INTEGER, Date TEXT, IsCanceled INTEGER);" +
        "CREATE TABLE FactorDetail (ID INTEGER, FactorID INTEGER, KalaCode INTEGER, Count REAL);" +
        "INSERT INTO Kala VALUES (1, 'لاته'), (2, 'کیک شکلاتی'); INSERT INTO Factor VALUES (10, '2024-08-02 14:30', 0), (11, '2024-08-02 15:00', 1);" +
        "INSERT INTO FactorDetail VALUES (100, 10, 1, 2), (101, 10, 2, 1), (102, 11, 1, 1);");
}
