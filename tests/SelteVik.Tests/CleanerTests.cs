namespace SelteVik.Tests;

public class CleanerTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "seltevik-clean-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private string Write(string relative, int bytes)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void CleanEmptiesTheFoldersAndCountsWhatWasFreed()
    {
        Write(Path.Combine("temp", "a.tmp"), 100);
        Write(Path.Combine("temp", "deep", "er", "b.tmp"), 50);
        File.SetAttributes(Write(Path.Combine("cache", ".hidden"), 25), FileAttributes.Hidden);
        string kept = Write(Path.Combine("other", "keep.txt"), 10);

        var (files, bytes) = Cleaner.Clean([Path.Combine(root, "temp"), Path.Combine(root, "cache"), Path.Combine(root, "missing")]);

        Assert.Equal((3, 175L), (files, bytes));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "temp")));
        Assert.True(Directory.Exists(Path.Combine(root, "temp")));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void ARelativeFolderIsNeverCleaned()
    {
        // An unknown special folder comes back empty and Path.Combine makes that relative.
        string relative = "seltevik-relative-" + Guid.NewGuid();
        Directory.CreateDirectory(relative);
        File.WriteAllText(Path.Combine(relative, "keep.tmp"), "x");
        try
        {
            Assert.Equal((0, 0L), Cleaner.Clean([relative]));
            Assert.True(File.Exists(Path.Combine(relative, "keep.tmp")));
        }
        finally { Directory.Delete(relative, true); }
    }

    [Fact]
    public void ALinkInsideTheFolderIsNotFollowed()
    {
        string outside = Write(Path.Combine("outside", "keep.txt"), 10);
        Directory.CreateDirectory(Path.Combine(root, "temp"));
        using (var link = System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(root, "outside")}\" \"{Path.Combine(root, "temp", "link")}\"")) link.WaitForExit();

        Cleaner.Clean([Path.Combine(root, "temp")]);

        Assert.True(File.Exists(outside));
    }
}
