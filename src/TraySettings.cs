/*
 * Holds the tray's user options as public get/set properties that System.Text.Json round-trips.
 * The initializers are the defaults for a new install and for any property absent from an older
 * file. Load returns all defaults on any read or parse failure, and Save ignores every error.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace SelteVik;

/// <summary>
/// Persistent settings for the tray, kept in their own small file.
/// </summary>
internal sealed class TraySettings
{
    public bool AutoClean { get; set; }
    public MemoryCleanMode[] Areas { get; set; } = MemoryCleaner.Defaults;
    public int Trigger { get; set; } = 1;
    public int Limit { get; set; } = 90;
    public bool AllowFreezingOnAuto { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool TrayHintShown { get; set; }
    public bool Notify { get; set; } = true;
    public bool ConfirmClean { get; set; }
    public bool Sound { get; set; }
    public bool Log { get; set; }
    public int Hotkey { get; set; } = 1;
    public int LeftClick { get; set; } = 1;
    public int WarningLevel { get; set; } = 70;
    public int DangerLevel { get; set; } = 90;
    public int MiddleClick { get; set; } = 1;
    public bool IconRound { get; set; } = true;
    public bool IconBorder { get; set; }
    public bool IconTransparent { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool StartMinimized { get; set; }
    public bool AutoGameMode { get; set; }

    public static TraySettings Load(string file)
    {
        // A missing file, unreadable file or malformed JSON gives a fresh default instance, as
        // does a null result from the literal "null".
        try { return JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(file)) ?? new(); }
        catch { return new(); }
    }

    public void Save(string file)
    {
        try
        {
            // Creating the folder first lets the very first save succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
