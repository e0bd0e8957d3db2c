/*
 * Supplies the pieces of the Store page that deal with icons and installed packages. StoreIcon
 * looks up a PNG in the assembly's manifest resources by listing id and falls back to a glyph
 * badge. BuildInstalledStoreApps creates the installed-apps card and its filter, scan button,
 * feedback label and list, and resets packages to null. ReadStorePackages runs PowerShell to list
 * the main Appx packages of the current user as compressed JSON, then deserializes them.
 */
using System.Text.Json;

namespace SelteVik;

sealed partial class Dashboard
{
    // Full colour icon from the embedded resources. Falls back to the glyph
    // badge when none is bundled for the app.
    static Control StoreIcon(StoreListing app)
    {
        using var stream = typeof(StoreLibrary).Assembly.GetManifestResourceStream("SelteVik.StoreIcons." + app.Id + ".png");
        if (stream is null)
            return UI.Badge(app.Glyph);
        using var source = Image.FromStream(stream);
        // GDI+ needs the source stream to stay open for as long as an image made by
        // Image.FromStream is alive, so the pixels are copied into a separate Bitmap before the
        // stream is disposed.
        var image = new Bitmap(source);
        var icon = new PictureBox { Size = new Size(56, 56), SizeMode = PictureBoxSizeMode.Zoom, Image = image, TabStop = false };
        // The copied bitmap is disposed together with its PictureBox.
        icon.Disposed += (_, _) => image.Dispose();
        return icon;
    }

    Control BuildInstalledStoreApps()
    {
        var section = UI.Card("Apl dipasang", "Semak pakej yang dipasang untuk pengguna Windows semasa.", "\uE71D");
        filter = new TextBox { PlaceholderText = L.T("Nama pakej") };
        scan = UI.Button("Imbas apl dipasang", true);
        feedback = UI.Label("", 10, Theme.Muted, wrap: true);
        list = UI.Stack();
        packages = null;
        filter.TextChanged += (_, _) => RenderInstalledStoreApps();
        scan.Click += (_, _) => RefreshInstalledStoreApps();
        section.Controls.Add(UI.Row(new Field(filter, 220, "\uE721"), scan, Shortcut("Tetapan", "ms-settings:appsfeatures")));
        section.Controls.Add(feedback);
        section.Controls.Add(list);
        return section;
    }

    static StorePackage[] ReadStorePackages()
    {
        // Wrapping the results in @() keeps the output a JSON array even when only one package is
        // found, which lets it deserialize as StorePackage[].
        var output = Shell.Run(Shell.PowerShell("""
$ErrorActionPreference = 'Stop'
$packages = @(Get-AppxPackage -PackageTypeFilter Main | Sort-Object Name |
    Select-Object Name, PackageFamilyName, @{Name='Version';Expression={$_.Version.ToString()}})
ConvertTo-Json -InputObject $packages -Compress
"""), false, 20000);
        // A JSON null result becomes an empty array.
        return JsonSerializer.Deserialize<StorePackage[]>(output) ?? [];
    }
}
