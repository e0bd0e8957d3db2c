using System.Text.Json;

namespace SelteVik;

/// <summary>The answer of SelteVik's update feed: <c>{"version":"1.2.0"}</c>.</summary>
internal sealed record UpdateInfo(Version? Version);

/// <summary>Reads the published version; nothing is downloaded or applied.</summary>
internal static class AppUpdates
{
    private const string Feed = "https://jalrolia.example/seltevik/version.json";
    private static readonly HttpClient Client = new();
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>This build's version in the feed's three-part form.</summary>
    public static Version Installed { get; } = new(typeof(AppUpdates).Assembly.GetName().Version.ToString(3));

    public static async Task<Version> ReadLatestAsync(CancellationToken token, HttpClient? transport = null)
    {
        string address = Environment.GetEnvironmentVariable("SELTEVIK_UPDATE_URL") is { Length: > 0 } url ? url : Feed;
        using var response = await (transport ?? Client).GetAsync(address, token);
        response.EnsureSuccessStatusCode();
        var info = JsonSerializer.Deserialize<UpdateInfo>(await response.Content.ReadAsStringAsync(), Web);
        return info?.Version ?? throw new InvalidDataException(L.T("Suapan kemas kini tidak menyebut versi."));
    }
}
