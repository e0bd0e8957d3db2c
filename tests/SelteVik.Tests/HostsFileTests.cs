namespace SelteVik.Tests;

[Collection("hosts file")]
public class HostsFileTests : IDisposable
{
    /// <summary>
    /// FilePath is static, so the old path is kept and restored in Dispose.
    /// </summary>
    private readonly string original = HostsFile.FilePath;
    private readonly string copy = Path.Combine(Path.GetTempPath(), "seltevik-hosts-" + Guid.NewGuid());

    public HostsFileTests() => HostsFile.FilePath = copy;

    public void Dispose()
    {
        HostsFile.FilePath = original;
        File.Delete(copy);
    }

    [Fact]
    public void SaveRewritesOnlyTheMarkedSectionWithEachDomainOnce()
    {
        string[] others = ["# Copyright (c) Microsoft Corp.", "", "127.0.0.1 localhost", "10.0.0.5 nas.lan  # mine"];
        File.WriteAllLines(copy, others);

        // A domain given twice appears once, in first-seen order.
        HostsFile.Save(HostsFile.Blocked().Append("ads.example.com").Concat(HostsFile.VendorTelemetry).Append("ads.example.com"));
        Assert.Equal(["ads.example.com", .. HostsFile.VendorTelemetry], HostsFile.Blocked());

        // Removing one domain, as the row's "Buang" does, leaves the rest and every other line.
        HostsFile.Save(HostsFile.Blocked().Where(d => d != "ads.example.com"));
        Assert.Equal(HostsFile.VendorTelemetry, HostsFile.Blocked());
        // The lines outside the section stay first and unchanged.
        Assert.Equal(others, File.ReadAllLines(copy).Take(others.Length));

        HostsFile.Save([]);
        // Saving no domains removes the section, leaving the file as it was.
        Assert.Equal(others, File.ReadAllLines(copy));
    }

    [Fact]
    public void DomainsOutsideTheSectionAreNotReportedAsBlocked()
    {
        File.WriteAllLines(copy, ["0.0.0.0 someone-elses.example.com"]);
        // Only domains inside the marked section are reported.
        Assert.Empty(HostsFile.Blocked());
    }

    /// <summary>
    /// Rejected: a hyphen at a label's edge, a single label, a bare IP, a space and the empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("telemetry.example.com", true)]
    [InlineData("a-b.c.io", true)]
    [InlineData("localhost", false)]
    [InlineData("-bad.example.com", false)]
    [InlineData("bad-.example.com", false)]
    [InlineData("has space.com", false)]
    [InlineData("1.2.3.4", false)]
    [InlineData("", false)]
    public void IsDomainAcceptsOnlyHostNames(string text, bool expected) => Assert.Equal(expected, HostsFile.IsDomain(text));
}
