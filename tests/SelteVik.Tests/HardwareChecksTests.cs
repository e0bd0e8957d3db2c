namespace SelteVik.Tests;

public class HardwareChecksTests
{
    /// <summary>
    /// A fixed date keeps the BIOS age check from drifting with the clock.
    /// </summary>
    private static readonly DateTime Today = new(2026, 12, 14);

    // What the facts script prints through ConvertTo-Json -Compress.
    private static Dictionary<string, HardwareCheck> Judge(string json)
        => HardwareChecks.Judge(json, Today).ToDictionary(c => c.Title);

    [Fact]
    public void AWellSetUpPcPassesEveryCheck()
    {
        var checks = HardwareChecks.Judge("""{"RamType":26,"RamRated":3600,"RamConfigured":3600,"Gpus":1,"LargestBar":8589934592.0,"Vbs":0,"PerformanceLimit":100,"BiosDate":"2025-06-01"}""", Today);
        // Judge returns five checks, and Ok is true for each.
        Assert.Equal(5, checks.Count);
        Assert.All(checks, c => Assert.True(c.Ok, c.Title));
    }

    [Fact]
    public void EachLimitFailsWithItsBiosFix()
    {
        // RAM is rated 3200 but runs at 2133. The largest BAR is 256 MiB. Vbs is non-zero and the
        // limit is under 100.
        var checks = Judge("""{"RamType":26,"RamRated":3200,"RamConfigured":2133,"Gpus":1,"LargestBar":268435456.0,"Vbs":2,"PerformanceLimit":72,"BiosDate":"2022-01-10"}""");
        Assert.All(checks.Values, c => Assert.False(c.Ok, c.Title));
        Assert.Equal("XMP / DOCP / EXPO", checks["Kelajuan RAM"].BiosFix);
        Assert.Equal("Resizable BAR + Above 4G Decoding", checks["Resizable BAR"].BiosFix);
        Assert.Equal("Kemas kini BIOS", checks["Umur BIOS"].BiosFix);
    }

    [Theory]
    [InlineData(26, 2400)] // DDR4 at its base speed: XMP is off
    [InlineData(34, 4800)] // DDR5 likewise
    public void RamAtTheStandardBaseSpeedCountsAsXmpOff(int type, int speed)
        => Assert.False(Judge($$"""{"RamType":{{type}},"RamRated":{{speed}},"RamConfigured":{{speed}}}""")["Kelajuan RAM"].Ok);

    [Fact]
    public void WhatWindowsDoesNotReportIsUnknownNotAFault()
    {
        var checks = Judge("""{"RamType":null,"RamRated":null,"RamConfigured":null,"Gpus":0,"LargestBar":null,"Vbs":null,"PerformanceLimit":null,"BiosDate":null}""");
        // Ok is null, not false, for every check.
        Assert.All(checks.Values, c => Assert.Null(c.Ok));
    }

    [Fact]
    public void ABiosJustUnderTwoYearsOldPasses()
    {
        // A BIOS exactly two years older than Today passes, and one a day older fails. Facts left
        // out of the JSON don't stop this check.
        Assert.True(Judge("""{"BiosDate":"2024-12-14"}""")["Umur BIOS"].Ok);
        Assert.False(Judge("""{"BiosDate":"2024-12-13"}""")["Umur BIOS"].Ok);
    }
}
