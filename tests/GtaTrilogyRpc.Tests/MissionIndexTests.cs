/*
 * Checks how mission scripts built by the TestData helpers are indexed. ClassicMissionIndex.Parse
 * and SaMissionIndex.Parse take a script image and a text lookup, and expose Missions and
 * TitleForThread. The classic index splits one mission's bytes into sections at each shown title,
 * so the title depends on the running offset. When the script gives no title, it falls back to a
 * supplemental table whose "=NAME" entries borrow another thread's title. The SA test checks
 * thread names, keys and fallback titles, and the last test checks that images without the
 * expected segment layout throw InvalidDataException.
 */
using GtaTrilogyRpc.Games.Common.Data;
using GtaTrilogyRpc.Games.SanAndreas.Data;
using static GtaTrilogyRpc.Tests.TestData;

namespace GtaTrilogyRpc.Tests;

public class MissionIndexTests
{
    private static readonly Dictionary<string, string> Text = new()
    {
        ["LMR"] = "Give Me Liberty", ["LM1"] = "'Luigi's Girls'", ["LM1B"] = "Don't Spank Ma Bitch Up",
        ["CHINA"] = "Chinatown", ["SOLO"] = "Taxi Turf", ["GRO2"] = "Sweet & Kendl", ["FIN3"] = "End of the Line",
    };

    // LM1: a registered title never shown, then LM1 shown twice, a zone name and a non-title
    // print, then LM1B. The sections start at 0, 20 and 76.
    private static readonly byte[] Luigi = Concat(Op(0x03A4, "LM1"), Op(0x0318, "LMR"),
        PrintBig("LM1", 2), PrintBig("LM1", 2), PrintBig("CHINA", 2), PrintBig("LM1B", 1), PrintBig("LM1B", 2), Pad(20));

    /// <summary>
    /// Builds three missions (Luigi, SOLO with a registered title, and NOTITLE without one)
    /// followed by Pad(12). The third argument is the supplemental table, and the fourth lists keys
    /// that never start a section.
    /// </summary>
    private static ClassicMissionIndex Classic() => ClassicMissionIndex.Parse(
        ClassicScm(Luigi, Concat(Op(0x03A4, "SOLO"), Op(0x0318, "SOLO"), Pad(8)), Concat(Op(0x03A4, "NOTITLE"), Pad(8)), Pad(12)),
        Text.GetValueOrDefault,
        new Dictionary<string, string> { ["TAXI"] = "Taxi Driver", ["TWIN"] = "=SOLO", ["LOST"] = "=NOTITLE" },
        new HashSet<string> { "CHINA" });

    [Fact]
    public void ClassicIndexSplitsAMissionIntoTitledSectionsByOffset()
    {
        var index = Classic();

        // Missions keep script order, and the trailing padding adds no mission.
        Assert.Equal(["LM1", "SOLO", "NOTITLE"], index.Missions.Select(m => m.ThreadName));
        Assert.Equal("Give Me Liberty", index.Missions[0].Title);
        // Offset 5 is before the first shown title at 20, so the registered LMR text applies.
        Assert.Equal("Give Me Liberty", index.TitleForThread("LM1", 5));
        // The single quotes around the text are dropped.
        Assert.Equal("Luigi's Girls", index.TitleForThread("LM1", 20));
        // Thread names match ignoring case and trailing space. Offset 75 is the last byte before
        // the LM1B section that starts at 76.
        Assert.Equal("Luigi's Girls", index.TitleForThread("lm1 ", 75));
        Assert.Equal("Don't Spank Ma Bitch Up", index.TitleForThread("LM1", 76));
        // With no offset, no section can be chosen and the result is null.
        Assert.Null(index.TitleForThread("LM1"));
        // An offset equal to Luigi's length is one past its last byte.
        Assert.Null(index.TitleForThread("LM1", Luigi.Length));
        // SOLO shows no titles, so even offset 500 gets its registered title.
        Assert.Equal("Taxi Turf", index.TitleForThread("SOLO", 500));
        Assert.Null(index.TitleForThread("NOTITLE"));
    }

    [Fact]
    public void ClassicIndexFallsBackToSupplementalTitlesAndTheirTwins()
    {
        var index = Classic();

        Assert.Equal("Taxi Driver", index.TitleForThread("TAXI", 3));
        // TWIN's "=SOLO" borrows SOLO's title. LOST's "=NOTITLE" points at a thread that has no
        // title, so it stays null.
        Assert.Equal("Taxi Turf", index.TitleForThread("TWIN", 3));
        Assert.Null(index.TitleForThread("LOST"));
        Assert.Null(index.TitleForThread("UNKNOWN"));
    }

    [Fact]
    public void SaIndexTitlesThreadsByTheirRegisteredKeyThenSupplemental()
    {
        // The fourth mission is built without sa: true and is not recognised, so Missions lists
        // only three.
        var index = SaMissionIndex.Parse(SaScm(
            Concat(Op(0x03A4, "GROVE2", sa: true), Pad(4), Op(0x0318, "GRO2", sa: true)),
            Concat(Op(0x03A4, "FINALEC", sa: true), Op(0x8318, "FIN3", sa: true)),
            Concat(Op(0x03A4, "INTRO", sa: true), Op(0x0318, "NOTEXT", sa: true)),
            Concat(Op(0x03A4, "NOTYPE"), Op(0x0318, "GRO2"), Pad(2))), Text.GetValueOrDefault);

        Assert.Equal(["GROVE2", "FINALEC", "INTRO"], index.Missions.Select(m => m.ThreadName));
        // INTRO sits at index 2 with key NOTEXT, which has no text, so its Title is null.
        Assert.Equal(new SaMissionEntry(2, "INTRO", "NOTEXT", null), index.Missions[2]);
        // "grove2" matches GROVE2 ignoring case, and its key GRO2 supplies the title.
        Assert.Equal("Sweet & Kendl", index.TitleForThread("grove2"));
        // FINALEA is not a thread in the script, yet it gets the same title as FINALEC, whose key
        // is FIN3.
        Assert.Equal("End of the Line", index.TitleForThread("FINALEA"));
        // No Text entry holds this title, so it comes from the supplemental fallback.
        Assert.Equal("In the Beginning", index.TitleForThread("INTRO"));
        Assert.Null(index.TitleForThread("NOTYPE"));
    }

    [Fact]
    public void ScriptsWithoutTheSegmentLayoutAreRejected()
    {
        // 64 padding bytes do not have the segment layout.
        Assert.Throws<InvalidDataException>(() => ClassicMissionIndex.Parse(Pad(64), Text.GetValueOrDefault));
        // An SA script with no mission segments is rejected too.
        var noMissions = SaScm();
        Assert.Throws<InvalidDataException>(() => SaMissionIndex.Parse(noMissions, Text.GetValueOrDefault));
    }
}
