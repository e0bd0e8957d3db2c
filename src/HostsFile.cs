using System.Text.RegularExpressions;

namespace SelteVik;

/// <summary>
/// Windows' hosts file. SelteVik keeps its blocked domains between two marker lines and never
/// changes a line outside them.
/// </summary>
internal static class HostsFile
{
    private const string Begin = "# SelteVik: mula";
    private const string End = "# SelteVik: tamat";

    public static string FilePath { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>NVIDIA's driver and GeForce Experience telemetry hosts.</summary>
    public static readonly string[] VendorTelemetry =
        ["telemetry.gfe.nvidia.com", "events.gfe.nvidia.com", "ls.dtrace.nvidia.com", "nvidia.tt.omtrdc.net"];

    public static bool IsDomain(string text)
        => text.Length <= 253 && Regex.IsMatch(text, @"^([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$");

    /// <summary>The domains inside SelteVik's section only.</summary>
    public static List<string> Blocked()
    {
        var (_, section) = Split();
        return [.. section.Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 2).Select(parts => parts[1])];
    }

    /// <summary>Rewrites SelteVik's section with each domain once; an empty list removes it.</summary>
    public static void Save(IEnumerable<string> domains)
    {
        var (outside, _) = Split();
        var unique = domains.Distinct().ToList();
        if (unique.Count > 0)
            outside = [.. outside, Begin, .. unique.Select(domain => "0.0.0.0 " + domain), End];
        File.WriteAllLines(FilePath, outside);
    }

    // The file's lines outside the section, in order, and the lines inside it.
    private static (List<string> Outside, List<string> Section) Split()
    {
        var outside = new List<string>();
        var section = new List<string>();
        bool inside = false;
        foreach (var line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [])
        {
            if (line.Trim() == Begin) inside = true;
            else if (line.Trim() == End) inside = false;
            else (inside ? section : outside).Add(line);
        }
        return (outside, section);
    }
}
