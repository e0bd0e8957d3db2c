/*
 * Builds a PowerShell script that gathers recent application crashes, display driver timeouts,
 * system error reports, unexpected power losses and hardware error events from the Application and
 * System logs. It runs the script and parses the JSON it prints into CrashEvent records, newest
 * first. Title and Advice then map each event's Kind to a heading and a suggestion. The Kind
 * strings the script writes ('app', 'tdr', 'bsod', 'power', 'whea') must match the switch arms in
 * both methods.
 */
using System.Text.Json;

namespace SelteVik;

internal sealed record CrashEvent(DateTime Time, string Kind, string Name, string Detail);

/// <summary>Reads crash events from the Windows event logs and turns them into plain-language advice.</summary>
internal static class CrashAnalyzer
{
    public static List<CrashEvent> Scan(int days = 14)
    {
        // days is pasted into AddDays(-days), so it sets how far back every query looks. Each
        // query has its own -MaxEvents cap, and -EA 0 suppresses errors such as a query finding no
        // events, so one empty log does not stop the others.
        var script = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $s=(Get-Date).AddDays(-" + days.ToString() + "); $r=@(); function Add($k,$e,$n,$d){ $script:r += [pscustomobject]@{t=$e.TimeCreated.ToString('o');k=$k;n=\"$n\";d=\"$d\"} }; Get-WinEvent -FilterHashtable @{LogName='Application';ProviderName='Application Error';Id=1000;StartTime=$s} -MaxEvents 60 -EA 0 | % { Add 'app' $_ $_.Properties[0].Value ($_.Properties[3].Value + ' · ' + $_.Properties[6].Value) }; Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Display';Id=4101;StartTime=$s} -MaxEvents 30 -EA 0 | % { Add 'tdr' $_ $_.Properties[0].Value '' }; Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-WER-SystemErrorReporting';Id=1001;StartTime=$s} -MaxEvents 20 -EA 0 | % { Add 'bsod' $_ $_.Properties[0].Value '' }; Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-Kernel-Power';Id=41;StartTime=$s} -MaxEvents 20 -EA 0 | % { Add 'power' $_ 'Kernel-Power 41' '' }; Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-WHEA-Logger';StartTime=$s} -MaxEvents 30 -EA 0 | % { Add 'whea' $_ ('WHEA ' + $_.Id) '' }; $r | ConvertTo-Json -Compress";
        var json = Shell.Run(Shell.PowerShell(script), true, 120000).Trim();
        // Empty output means no events were found; returning here avoids JsonDocument.Parse
        // throwing on empty input.
        if (json.Length == 0) return new List<CrashEvent>();
        using var doc = JsonDocument.Parse(json);
        // ConvertTo-Json writes a bare object rather than an array when exactly one event is piped
        // in, so a lone object is wrapped in a list.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };
        return items.Select(e =>
        {
            // A missing or unparseable time becomes DateTime.MinValue, which puts that event last
            // in the descending sort.
            var time = DateTime.TryParse(Str(e, "t"), out var d) ? d : DateTime.MinValue;
            return new CrashEvent(time, Str(e, "k"), Str(e, "n"), Str(e, "d"));
        }).OrderByDescending(e => e.Time).ToList();
    }

    public static string Title(CrashEvent e) => e.Kind switch
    {
        "app" => L.F("Crash: {0}", e.Name),
        "tdr" => L.T("Pemacu GPU berhenti bertindak balas (TDR)"),
        "bsod" => L.F("Skrin biru (BSOD) {0}", e.Name),
        "power" => L.T("PC mati mengejut"),
        "whea" => L.F("Ralat perkakasan ({0})", e.Name),
        _ => e.Name
    };

    public static string Advice(CrashEvent e)
    {
        // Lowercasing lets the module-name checks below match however the log cased the module.
        var blob = e.Detail.ToLowerInvariant();
        // Kind arms are tested first, so the Detail substring checks only apply to 'app' events
        // and any unrecognised kind.
        return e.Kind switch
        {
            "tdr" => L.T("Kemas kini atau pasang semula pemacu GPU, buang overclock/undervolt GPU, dan semak suhu GPU."),
            "bsod" => L.T("Selalunya pemacu atau RAM tidak stabil. Kemas kini pemacu, matikan XMP/EXPO sementara untuk menguji."),
            "power" => L.T("PC dimatikan tanpa shutdown biasa: bekalan kuasa tidak mencukupi, terlalu panas, atau overclock tidak stabil."),
            "whea" => L.T("CPU/RAM/PCIe melaporkan ralat. Biasanya overclock atau XMP/EXPO tidak stabil, atau suhu terlalu tinggi."),
            _ when blob.Contains("nvwgf") || blob.Contains("nvlddmkm") || blob.Contains("nvoglv")
                   || blob.Contains("amdxx") || blob.Contains("atidxx") || blob.Contains("igd10")
                   || blob.Contains("igdumd") => L.T("Crash dalam pemacu GPU. Kemas kini pemacu GPU dan kosongkan cache shader dalam halaman Pembersihan."),
            _ when blob.Contains("ntdll") || blob.Contains("kernelbase") =>
                L.T("Crash umum Windows. Sahkan fail game (Steam/Epic → Verify) dan pasang semula Visual C++ Redistributable."),
            _ => L.T("Sahkan fail game melalui pelancar (Verify files) dan kemas kini game serta pemacu.")
        };
    }

    /// <summary>
    /// A missing property yields an empty string rather than null. Non-string JSON values come back
    /// as their raw text.
    /// </summary>
    internal static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var x) ? x.ToString() : "";
}
