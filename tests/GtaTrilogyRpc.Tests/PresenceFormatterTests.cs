/*
 * Checks PresenceFormatter, which turns a GameSnapshot, PresenceOptions and AssetConfig into
 * Discord activity fields. Format builds the whole activity and prefixes Details with the short
 * game name. Details, State, FormatPercent and Clamp are also tested on their own. Playing
 * supplies a base snapshot, and each test changes it with a with expression to isolate one rule.
 */
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Presence;

namespace GtaTrilogyRpc.Tests;

public class PresenceFormatterTests
{
    /// <summary>
    /// LargeImage is copied into the activity's assets unless it is blank.
    /// </summary>
    private static readonly AssetConfig Assets = new() { LargeImage = "gta3_logo" };

    private static GameSnapshot Playing(PlayerActivity activity = PlayerActivity.FreeRoam) => new()
    {
        Game = GameId.Gta3, Mode = GameMode.Playing, Activity = activity,
        Region = "Portland", District = "Red Light District", Vehicle = "Taxi",
    };

    /// <summary>
    /// Any mode other than Playing names itself whatever the activity, so Paused during a mission
    /// reads "Paused". Within Playing, FreeRoam reads "Free roam" and Unknown falls back to "Story
    /// Mode".
    /// </summary>
    [Theory]
    [InlineData(GameMode.StartingUp, PlayerActivity.Unknown, "Starting the game")]
    [InlineData(GameMode.MainMenu, PlayerActivity.Unknown, "In the main menu")]
    [InlineData(GameMode.Loading, PlayerActivity.Unknown, "Loading")]
    [InlineData(GameMode.Paused, PlayerActivity.Mission, "Paused")]
    [InlineData(GameMode.Wasted, PlayerActivity.FreeRoam, "Wasted")]
    [InlineData(GameMode.Busted, PlayerActivity.FreeRoam, "Busted")]
    [InlineData(GameMode.Cutscene, PlayerActivity.FreeRoam, "Watching a cutscene")]
    [InlineData(GameMode.Playing, PlayerActivity.FreeRoam, "Free roam")]
    [InlineData(GameMode.Playing, PlayerActivity.Unknown, "Story Mode")]
    [InlineData(GameMode.Unknown, PlayerActivity.Unknown, "In game")]
    public void DetailsNameTheMode(GameMode mode, PlayerActivity activity, string expected)
    {
        var s = Playing(activity) with { Mode = mode };
        // Format prefixes Details with the short name and a middle dot.
        Assert.Equal("GTA III · " + expected, PresenceFormatter.Format(s, "Grand Theft Auto III", "GTA III", new(), Assets).Details);
    }

    [Fact]
    public void MissionLineWithAndWithoutTitleAndInACutscene()
    {
        var options = new PresenceOptions();
        var mission = Playing(PlayerActivity.Mission) with { MissionTitle = "Luigi's Girls" };

        // Details on its own has no game-name prefix.
        Assert.Equal("Mission: Luigi's Girls", PresenceFormatter.Details(mission, options));
        Assert.Equal("On a mission", PresenceFormatter.Details(mission with { MissionTitle = null }, options));
        // With ShowMission off, the title is hidden even when it is known.
        Assert.Equal("On a mission", PresenceFormatter.Details(mission, new PresenceOptions { ShowMission = false }));

        var cutscene = mission with { Mode = GameMode.Cutscene };
        // A cutscene during a mission keeps the mission in Details and moves the cutscene text
        // into State.
        Assert.Equal("Mission: Luigi's Girls", PresenceFormatter.Details(cutscene, options));
        Assert.Equal("Watching a cutscene", PresenceFormatter.State(cutscene, options));
    }

    [Fact]
    public void StateJoinsLocationAndVehicle()
    {
        var o = new PresenceOptions();
        var s = Playing();

        // State joins "district, region" to the vehicle with a middle dot.
        Assert.Equal("Red Light District, Portland · Taxi", PresenceFormatter.State(s, o));
        // A district equal to its region is not repeated.
        Assert.Equal("Portland · Taxi", PresenceFormatter.State(s with { District = "Portland" }, o));
        Assert.Equal("Portland", PresenceFormatter.State(s with { Vehicle = null }, new PresenceOptions { ShowDistrict = false }));
        // Indoors takes the place of the district.
        Assert.Equal("Indoors, Portland", PresenceFormatter.State(s with { Indoors = true, Vehicle = null }, o));
        // With no region, "Indoors" alone is the location.
        Assert.Equal("Indoors · Taxi", PresenceFormatter.State(s with { Indoors = true, Region = null }, o));
        // With no location part, the vehicle gets the "Vehicle:" prefix. Without a region the
        // district is not shown either, as the next line shows.
        Assert.Equal("Vehicle: Taxi", PresenceFormatter.State(s, new PresenceOptions { ShowLocation = false }));
        Assert.Equal("Vehicle: Taxi", PresenceFormatter.State(s with { Region = null }, o));
        // When nothing is left to show, State is null rather than an empty string.
        Assert.Null(PresenceFormatter.State(s with { Region = null }, new PresenceOptions { ShowVehicle = false }));
        // Wasted keeps the location line, while Paused blanks it.
        Assert.Equal("Red Light District, Portland · Taxi", PresenceFormatter.State(s with { Mode = GameMode.Wasted }, o));
        Assert.Null(PresenceFormatter.State(s with { Mode = GameMode.Paused }, o));
    }

    [Fact]
    public void LargeTextCarriesCompletionOrTheNotSupportedText()
    {
        var s = Playing() with
        {
            Completion = new CompletionInfo(48.29, CompletionSource.LiveStats, null),
            SessionStart = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000),
        };

        var activity = PresenceFormatter.Format(s, "Grand Theft Auto III", "GTA III", new(), Assets);
        // 48.29 shows as 48.2: it is truncated, not rounded to 48.3.
        Assert.Equal("Grand Theft Auto III · 48.2% complete", activity.Assets!.LargeText);
        Assert.Equal("gta3_logo", activity.Assets.LargeImage);
        // Start carries SessionStart as Unix milliseconds.
        Assert.Equal(1_700_000_000_000, activity.Timestamps!.Start);

        var hidden = PresenceFormatter.Format(s, "Grand Theft Auto III", "GTA III",
            new PresenceOptions { ShowCompletion = false, ShowElapsedTime = false }, new AssetConfig { LargeImage = " " });
        Assert.Equal("Grand Theft Auto III", hidden.Assets!.LargeText);
        Assert.Null(hidden.Assets.LargeImage);
        Assert.Null(hidden.Timestamps);

        var unsupported = PresenceFormatter.Format(s with { VersionSupported = false }, "Grand Theft Auto III", "GTA III", new(), Assets);
        // An unsupported version replaces the completion with this notice, even though Completion
        // is still set.
        Assert.Equal("Grand Theft Auto III · this game version is not supported for detailed presence", unsupported.Assets!.LargeText);
    }

    /// <summary>
    /// 100.5 is capped and shown as 100 with no decimal.
    /// </summary>
    [Theory]
    [InlineData(48.29, "48.2%")]
    [InlineData(100.5, "100%")]
    public void PercentIsTruncatedToOneDecimal(double percent, string expected) =>
        Assert.Equal(expected, PresenceFormatter.FormatPercent(percent));

    [Fact]
    public void FieldsAreClampedForDiscord()
    {
        // 200 characters become 127 of them plus an ellipsis, 128 in total.
        var clamped = PresenceFormatter.Clamp(new string('x', 200))!;
        Assert.Equal(128, clamped.Length);
        Assert.EndsWith("x…", clamped);
        // Only the leading space is trimmed, and an all-space value becomes null.
        Assert.Equal("A ", PresenceFormatter.Clamp(" A "));
        Assert.Null(PresenceFormatter.Clamp("   "));
    }
}
