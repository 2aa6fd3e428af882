using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// Puts the PelviTor virtual printer in front of the POS's real printer and takes it back out.
///
/// Installing: a copy of the real printer is created that prints exactly as the real one does (same
/// driver, same settings — what you see today is what the printer gets), the real printer is pointed at a
/// local RAW/TCP port, and that port is forwarded to the copy. The printer queue stays named what it
/// always was. Removing does the reverse and deletes the copy and the port.
///
/// This needs administrator rights (printer management is elevated); the elevated script and its
/// result file are therefore named by absolute paths.
/// </summary>
public static class PrinterSetup
{
    /// <summary>The local port the real printer is aimed at. The internal name — the queue keeps its own name.</summary>
    public const string PortName = "PelviTor_9100";

    /// <summary>Name of the copy that prints for real (trimmed to the 200-character limit Windows enforces).</summary>
    public static string ForwardName(string printer)
    {
        var n = "PelviTor Out - " + printer;
        // "PelviTor Out - " is 15 characters, so two printers whose names match in their first 185
        // characters get the same copy.
        return n.Length <= 200 ? n : n[..200];
    }

    public sealed record Result(bool Ok, string Message, string? OriginalPort = null, string? ForwardTo = null);

    /// PowerShell single-quoted literal; embedded quotes are doubled.
    private static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    public static Result Install(string printer, int port = PrinterBridge.DefaultPort)
    {
        var r = RunElevated(InstallScript(printer, port));
        // Callers need to keep OriginalPort; Remove uses it to point the queue back.
        return r.Ok ? r with { ForwardTo = ForwardName(printer), Message = "نصب شد" } : r;
    }

    public static string InstallScript(string printer, int port = PrinterBridge.DefaultPort)
    {
        var fwd = ForwardName(printer);
        // The order here keeps the script re-runnable. If the queue is already on our port, the
        // real port is read back from the copy. Otherwise the copy is put on the real port before
        // the queue is moved, so the real port stays in use by a printer.
        return $@"$ErrorActionPreference = 'Stop'
$name = {Q(printer)}; $out = {Q(fwd)}; $portName = {Q(PortName)}
$p = Get-Printer -Name $name
# Port of this app (Standard TCP/IP, RAW, no SNMP — SNMP would show it ""offline"").
if (-not (Get-PrinterPort -Name $portName -ErrorAction SilentlyContinue)) {{
  $c = ([wmiclass]'Win32_TCPIPPrinterPort').CreateInstance()
  $c.Name = $portName; $c.Protocol = 1; $c.HostAddress = '127.0.0.1'; $c.PortNumber = {port}; $c.SNMPEnabled = $false
  $null = $c.Put()
}}
# Already installed: keep the real port the copy is on.
$existing = Get-Printer -Name $out -ErrorAction SilentlyContinue
if ($p.PortName -eq $portName) {{
  if (-not $existing) {{ throw 'printer is on the PelviTor port but its copy is missing' }}
  $original = $existing.PortName
}} else {{
  $original = $p.PortName
  if ($existing) {{ Set-Printer -Name $out -PortName $original }}
  else {{ Add-Printer -Name $out -DriverName $p.DriverName -PortName $original }}
  Set-Printer -Name $name -PortName $portName
}}
@{{ ok = $true; originalPort = $original }} | ConvertTo-Json -Compress";
    }

    public static Result Remove(string printer, string? originalPort)
    {
        var r = RunElevated(RemoveScript(printer, originalPort));
        return r.Ok ? r with { Message = "چاپگر به حالت قبل برگشت" } : r;
    }

    public static string RemoveScript(string printer, string? originalPort)
    {
        // A null port becomes an empty literal, which PowerShell treats as false, so the script
        // falls back to the copy's port.
        return $@"$ErrorActionPreference = 'Stop'
$orig = {Q(originalPort ?? "")}
# Not known (config lost): the copy is still on the real port.
if (-not $orig) {{ $orig = (Get-Printer -Name {Q(ForwardName(printer))}).PortName }}
Set-Printer -Name {Q(printer)} -PortName $orig
Remove-Printer -Name {Q(ForwardName(printer))} -ErrorAction SilentlyContinue
try {{ Remove-PrinterPort -Name {Q(PortName)} }} catch {{ }}
@{{ ok = $true }} | ConvertTo-Json -Compress";
    }

    /// <summary>Whether the queue is currently aimed at our port (no elevation needed to read printer queues).</summary>
    public static bool IsInstalled(string printer)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer);
            // A missing queue key gives null, which reads as not installed.
            return k?.GetValue("Port") as string == PortName;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The script that actually runs, elevated: the work is wrapped so a failure becomes a readable
    /// result instead of a silently exited window (stated output encoding — redirected output is
    /// NOT UTF-8 in Windows PowerShell and a Persian message would arrive as mojibake).
    /// </summary>
    public static string Wrap(string script, string outFile) =>
        "& {\n" + "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + "try {\n" + script + "\n} catch { @{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress }" +
        "\n} | Out-File -FilePath " + Q(outFile) + " -Encoding utf8\n";

    private static Result RunElevated(string script)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "PelviTor");
        Directory.CreateDirectory(tmp);
        // A fresh id per run keeps concurrent runs from reading each other's script or result
        // file.
        var id = Guid.NewGuid().ToString("N");
        var ps1 = Path.Combine(tmp, "printer-" + id + ".ps1");
        var outFile = Path.Combine(tmp, "printer-" + id + ".json");

        // UTF8 with BOM: Windows PowerShell reads files as the system codepage and would read the
        // Persian strings as mojibake otherwise.
        File.WriteAllText(ps1, Wrap(script, outFile), new UTF8Encoding(true));

        // Win32 errors other than a cancelled prompt propagate to the caller.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1 + "\"",
                Verb = "runas",               // elevation (prompts once)
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var proc = Process.Start(psi)!;
            // After 120 seconds the elevated process is left running, but the finally block still
            // deletes its files.
            if (!proc.WaitForExit(120_000)) return new Result(false, "نصب بیش از حد طول کشید.");
            // The wrapper writes a result even when the work fails, so a missing file means the
            // script never reached the end.
            if (!File.Exists(outFile)) return new Result(false, "نصب انجام نشد.");
            // Out-File -Encoding utf8 in Windows PowerShell writes a BOM, and the parser rejects a
            // leading BOM, so it is stripped after trimming whitespace.
            using var doc = JsonDocument.Parse(File.ReadAllText(outFile).Trim().TrimStart('\uFEFF'));
            var root = doc.RootElement;
            // A result without "ok" counts as a failure.
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return new Result(true, "",
                    root.TryGetProperty("originalPort", out var op) ? op.GetString() : null);
            return new Result(false, root.TryGetProperty("error", out var e) ? e.GetString() ?? "خطا" : "خطا");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // cancelled at the UAC prompt
        {
            return new Result(false, "اجازه مدیر (Administrator) داده نشد. دوباره بزن و «Yes» را انتخاب کن.");
        }
        finally
        {
            try { File.Delete(ps1); File.Delete(outFile); } catch (IOException) { }
        }
    }
}
