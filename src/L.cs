using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// The display language. The Malay text in the code is the key; the English and Chinese tables
/// ship beside the code as data, and a text missing from a table shows in Malay.
/// </summary>
internal static class L
{
    private const string Key = @"Software\SelteVik";

    public static readonly (string Code, string Name)[] Languages =
        [("ms", "Bahasa Melayu"), ("en", "English"), ("zh", "中文")];

    private static Dictionary<string, string> table = Load(Code = Saved());

    public static string Code { get; private set; }

    public static string T(string key) => table.TryGetValue(key, out var text) ? text : key;

    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>Keeps the choice for the next start; the running texts stay as they are.</summary>
    public static void Save(string code)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        key.SetValue("Language", code);
    }

    /// <summary>Saves the choice and switches to it at once.</summary>
    public static void Change(string code)
    {
        Save(code);
        table = Load(code);
        Code = code;
    }

    private static string Saved()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        return key?.GetValue("Language") is string code && Languages.Any(l => l.Code == code) ? code : "ms";
    }

    private static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"SelteVik.Languages.{code}.json");
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
