using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelteVik.Tests;

public class LanguageTests
{
    // The keys the code passes can't be listed at run time, so the tables are held to each other:
    // a text one table has and the other lacks shows in Malay there, and a value that loses one of
    // its key's placeholders breaks L.F.
    [Fact]
    public void TablesHoldTheSameKeysAndEachValueKeepsItsKeysPlaceholders()
    {
        var tables = new[] { "en", "zh" }.ToDictionary(code => code, Table);
        Assert.Empty(from table in tables
                     from entry in table.Value
                     where Placeholders(entry.Key) != Placeholders(entry.Value)
                     select $"{table.Key}: {entry.Key} => {entry.Value}");
        Assert.Empty(tables["en"].Keys.Except(tables["zh"].Keys).Select(key => "zh lacks " + key)
            .Concat(tables["zh"].Keys.Except(tables["en"].Keys).Select(key => "en lacks " + key)));
    }

    // Read the way L loads a table: the embedded resource of the program's assembly.
    private static Dictionary<string, string> Table(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"SelteVik.Languages.{code}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{\d[^{}]*\}").Cast<Match>().Select(m => m.Value).OrderBy(p => p, StringComparer.Ordinal));
}
