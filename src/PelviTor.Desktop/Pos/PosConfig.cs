using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelviTor.Desktop.Pos;

/// <summary>
/// The sales source the connector reads. Only the fields of the chosen type are used:
/// mssql {type, connectionString, query}, sqlite {type, file, query},
/// csv-folder {type, folder}, printer {type, printer}.
/// </summary>
public sealed class PosSource
{
    public string Type { get; set; } = "mssql";
    public string? File { get; set; }
    public string? ConnectionString { get; set; }                     // mssql
    public string? ConnectionStringProtected { get; set; }            // DPAPI-protected connection string as stored in pos.json
    public string? Query { get; set; }                                // mssql/sqlite SELECT (must contain :after)
    public string? Folder { get; set; }                               // csv-folder
    public Dictionary<string, string>? Columns { get; set; }          // csv-folder
    public string? Encoding { get; set; }
    public string? PosInstance { get; set; }                          // overrides the computed source key
    public string? Printer { get; set; }                              // type:"printer"
    public string? ForwardTo { get; set; }
    public string? OriginalPort { get; set; }
    public int? Port { get; set; }
    public bool? RequireTotal { get; set; }
}

public sealed class PosConfig
{
    public string? Token { get; set; }                                // "pos_..."; stored DPAPI-protected in pos.json
    public string? TokenProtected { get; set; }                       // base64 DPAPI(CurrentUser) ciphertext produced by System.Security.Cryptography.ProtectedData
    public string? Connector { get; set; }                            // the connector name the token is bound to
    public string? Business { get; set; }                             // business name the token is bound to
    public string? Branch { get; set; }                               // branch name the token is bound to
    public string ServerUrl { get; set; } = "https://pelvitor.example";
    public int PollSeconds { get; set; } = 20;                        // how often the source is polled, in seconds (default 20)
    public PosSource Source { get; set; } = new();

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,        // the file holds Persian names / query text -- keep them readable
    };

    private static readonly byte[] Entropy = "PelviTor.Desktop.Pos.v1"u8.ToArray();

    [JsonIgnore]
    public string FilePath { get; private set; } = AppPaths.PosConfigFile;

    public static PosConfig? Load(string? path = null)
    {
        path ??= AppPaths.PosConfigFile;
        if (!File.Exists(path)) return null;
        var c = JsonSerializer.Deserialize<PosConfig>(File.ReadAllText(path, Encoding.UTF8), Json)
            ?? throw new InvalidDataException("config is empty");
        c.FilePath = Path.GetFullPath(path);
        if (c.Token == null && c.TokenProtected != null) c.Token = Unprotect(c.TokenProtected);
        if (c.Source.ConnectionString == null && c.Source.ConnectionStringProtected != null)
            c.Source.ConnectionString = Unprotect(c.Source.ConnectionStringProtected);
        c.ServerUrl = c.ServerUrl.TrimEnd('/');
        c.PollSeconds = Math.Max(5, c.PollSeconds <= 0 ? 20 : c.PollSeconds);
        return c;
    }

    public void Save(string? path = null)
    {
        path ??= FilePath;
        // Serialize a deep copy so the plaintext secrets (token, connection string)
        // never land in pos.json -- only their DPAPI ciphertexts do, while this
        // live instance keeps working in plaintext.
        var copy = JsonSerializer.Deserialize<PosConfig>(JsonSerializer.Serialize(this, Json), Json)!;
        copy.TokenProtected = Token == null ? null : Protect(Token);
        copy.Token = null;
        if (Source.ConnectionString != null)
        {
            copy.Source.ConnectionStringProtected = Protect(Source.ConnectionString);
            copy.Source.ConnectionString = null;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(copy, Json), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        FilePath = Path.GetFullPath(path);
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ServerUrl)) throw new InvalidDataException("serverUrl is missing");
        if (string.IsNullOrWhiteSpace(Token) || !Token.StartsWith("pos_")) throw new InvalidDataException("token is missing or invalid");
        switch (Source.Type)
        {
            case "sqlite":
                if (string.IsNullOrWhiteSpace(Source.File)) throw new InvalidDataException("source.file is missing");
                break;
            case "mssql":
                if (string.IsNullOrWhiteSpace(Source.ConnectionString)) throw new InvalidDataException("source.connectionString is missing");
                break;
            case "csv-folder":
                if (string.IsNullOrWhiteSpace(Source.Folder)) throw new InvalidDataException("source.folder is missing");
                break;
            case "printer":
                if (string.IsNullOrWhiteSpace(Source.Printer)) throw new InvalidDataException("source.printer is missing");
                break;
            default:
                throw new InvalidDataException("unknown source type: " + Source.Type);
        }
        if (Source.Type is not ("printer" or "csv-folder") && (string.IsNullOrWhiteSpace(Source.Query) || !Regex.IsMatch(Source.Query, @":after\b")))
            throw new InvalidDataException("source.query must contain :after");
    }

    private static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    private static string Unprotect(string b64) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>Stable key grouping sales from the same source; uses the instance override when set.</summary>
    public string SourceKey()
    {
        if (!string.IsNullOrWhiteSpace(Source.PosInstance)) return Source.PosInstance!;
        string raw;
        switch (Source.Type)
        {
            case "sqlite": raw = "sqlite:" + Path.GetFullPath(Source.File ?? "").ToLowerInvariant(); break;
            case "mssql": raw = "mssql:" + Regex.Replace((Source.ConnectionString ?? "").ToLowerInvariant(), @"(password|pwd)=[^;]*", ""); break;
            case "printer": raw = "printer:" + (Source.Printer ?? "").Trim().ToLowerInvariant(); break;
            default: raw = "csv:" + Path.GetFullPath(string.IsNullOrEmpty(Source.Folder) ? "." : Source.Folder).ToLowerInvariant(); break;
        }
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        return Source.Type + "-" + hash[..16];
    }
}
