/*
 * Checks two pure rule sets that take bytes or numbers: SaSaveFile.Parse and FindMostRecent on
 * save slots built by TestData.SaSave, and the Completion and MissionOffset calculations in
 * ClassicSession. Each rejected input gives null rather than an exception.
 */
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Games.Common;
using GtaTrilogyRpc.Games.SanAndreas.Data;
using static GtaTrilogyRpc.Tests.TestData;

namespace GtaTrilogyRpc.Tests;

public class SaSaveFileTests
{
    [Fact]
    public void ReadsNamePercentAndLastMissionKey()
    {
        // 30 of 120 is 25%, and "GRO2" comes back as the last mission key.
        var info = SaSaveFile.Parse(SaSave(30, 120, "Ganton", "GRO2"), "slot", DateTime.UnixEpoch);

        Assert.Equal(new SaSaveInfo("slot", DateTime.UnixEpoch, "Ganton", 25, "GRO2"), info);
        // 150 of 120 would be 125%, so it is capped at 100.
        Assert.Equal(100, SaSaveFile.Parse(SaSave(150, 120, "x"), "slot", default)!.CompletionPercent);
        // With that block moved to offset 33000, the key is not found and comes back null.
        Assert.Null(SaSaveFile.Parse(SaSave(30, 120, "x", "GRO2", block17At: 33000), "slot", default)!.LastMissionPassedKey);
    }

    [Fact]
    public void RejectsWrongSizeBadChecksumAndBadProgress()
    {
        var save = SaSave(30, 120, "x");
        // Changing one byte breaks the checksum.
        save[100]++;
        Assert.Null(SaSaveFile.Parse(save, "slot", default));
        // A file eight bytes short has the wrong size, and a total of 0 is bad progress. A
        // checksummed file of the right size that holds no progress is also rejected.
        Assert.Null(SaSaveFile.Parse(SaSave(30, 120, "x")[..^8], "slot", default));
        Assert.Null(SaSaveFile.Parse(SaSave(30, 0, "x"), "slot", default));
        Assert.Null(SaSaveFile.Parse(Checksum(new byte[SaSaveFile.FileSize]), "slot", default));
    }

    [Fact]
    public void FindMostRecentSkipsANewerInvalidSlot()
    {
        var dir = TempDir();
        // A missing folder gives null instead of throwing.
        Assert.Null(SaSaveFile.FindMostRecent(Path.Combine(dir, "missing")));
        File.WriteAllBytes(Path.Combine(dir, "GTASAsf1.b"), SaSave(12, 100, "old"));
        File.WriteAllBytes(Path.Combine(dir, "GTASAsf2.b"), SaSave(60, 100, "new"));
        // Slot 3 is the newest by write time but only 10 bytes long, so it is skipped. Slot 2,
        // newer than slot 1, wins.
        File.WriteAllBytes(Path.Combine(dir, "GTASAsf3.b"), new byte[10]);
        File.SetLastWriteTimeUtc(Path.Combine(dir, "GTASAsf1.b"), DateTime.UtcNow.AddHours(-2));
        File.SetLastWriteTimeUtc(Path.Combine(dir, "GTASAsf2.b"), DateTime.UtcNow.AddHours(-1));

        Assert.Equal("new", SaSaveFile.FindMostRecent(dir)!.SaveName);
    }
}

public class ClassicSessionRuleTests
{
    /// <summary>
    /// The rows without nasty match a total reduced by one: 153 of 154 counts as 153 of 153, which
    /// is 100%, and 0 of 1 leaves nothing to count. With nasty the full total is used, so 77 of 154
    /// is 50% and 154.5 of 154 is capped at 100. A negative count, or 155 of 154, gives null.
    /// </summary>
    [Theory]
    [InlineData(153, 154, false, 100.0)]
    [InlineData(77, 154, true, 50.0)]
    [InlineData(155, 154, false, null)]
    [InlineData(154.5, 154, true, 100.0)]
    [InlineData(-1, 154, true, null)]
    [InlineData(0, 1, false, null)]
    public void CompletionCountsTheUnreachablePointUnlessNasty(double made, double total, bool nasty, double? expected)
    {
        var completion = ClassicSession.Completion(made, total, nasty);
        Assert.Equal(expected, completion?.Percent);
        if (completion is not null)
            Assert.Equal(CompletionSource.LiveStats, completion.Source);
    }

    /// <summary>
    /// Positions are measured from the end of a 0x20000-byte main script. 0x20040 gives 0x40 and
    /// one byte before the end gives null. 0x120000, which is 0x100000 past the end, is rejected.
    /// </summary>
    [Theory]
    [InlineData(0x1FFFFu, null)]
    [InlineData(0x20000u, 0)]
    [InlineData(0x20040u, 0x40)]
    [InlineData(0x120000u, null)]
    public void MissionOffsetIsMeasuredFromTheEndOfTheMainScript(uint position, int? expected) =>
        Assert.Equal(expected, ClassicSession.MissionOffset(position, 0x20000));
}
