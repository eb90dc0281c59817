/*
 * Tests the GTA III integration against installs built with StandInGame, with known memory values
 * and data files, started as real processes and attached through Gta3Integration. One test drives
 * the full path through PresenceService, PresencePublisher and the Discord peer, checking the
 * exact lines sent from attach to exit. The others poll a session directly to check version
 * handling, address relocation, mode priority and the on-a-mission flag checks.
 */
using System.Diagnostics;
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Memory;
using GtaTrilogyRpc.Core.Presence;
using GtaTrilogyRpc.Core.Services;
using GtaTrilogyRpc.Games.Gta3;
using static GtaTrilogyRpc.Tests.TestData;

namespace GtaTrilogyRpc.Tests;

// The stand-in games run one at a time, as the service attaches to any process of the game's name.
[Collection("Discord pipe")]
public class Gta3Tests
{
    private static readonly Games.Common.ClassicVersion V = Gta3Integration.V11;
    /// <summary>
    /// Addresses for the player ped, its car and one script, plus the on-a-mission flag's offset
    /// inside script space.
    /// </summary>
    private const uint Ped = 0x9F0000, Car = 0x9F1000, Script = 0x9F2000, Flag = 0x40;

    // A GTA III 1.1 (or 1.0) install: in game, on foot in the Red Light District, 50% complete,
    // the mission script LM1 running but the on-a-mission flag clear.
    private static StandInGame Install(bool v11 = true)
    {
        var game = new StandInGame("gta3.exe", 0x600000);
        game.PeHeader(0x3C2A2EBE);
        if (!v11)
        {
            // For 1.0 only this word is written, with no 1.1 signature and no globals, and the
            // session reports VersionLabel "1.0".
            game.Set(0x005C1E70, 0x53E58955u);
            return game;
        }

        game.Set(V.Signature.Address, V.Signature.Value);
        // Each verify site is made to hold its variable's address; a site that disagreed would
        // disable that variable, as the resolver test below shows.
        foreach (var v in new[] { V.GameState, V.MenuActive, V.CutsceneRunning, V.Players, V.ScriptSpace,
                     V.OnAMissionFlag, V.ActiveScripts, V.ProgressMade, V.TotalProgress, V.NastyGame })
            game.Set(v.VerifySite!.Value, v.Address);
        game.Set(V.GameState.Address, 9u);
        game.Set(V.Players.Address, Ped);
        // Position (10, 10, 5) lies inside both the REDLIGH box (0 to 100) and the larger IND_ZON
        // box, and presence shows "Red Light District, Portland".
        game.Set(Ped + 0x34, 10f, 10f, 5f);
        game.Set(Ped + 0x310, Car);
        game.Set(Car + 0x5C, BitConverter.GetBytes((short)110));
        game.Set(V.OnAMissionFlag.Address, Flag);
        game.Set(V.ActiveScripts.Address, Script);
        game.Set(Script + 0x08, "LM1");
        game.Set(Script + 0x85, 1);
        game.Set(Script + 0x10, 0x20000u + 12);
        // 77 of 154 gives the 50% in the expected text.
        game.Set(V.ProgressMade.Address, 77u);
        game.Set(V.TotalProgress.Address, 154u);
        game.Set(V.NastyGame.Address, 1);

        game.WriteFile("TEXT/american.gxt", ClassicTable(("IND_ZON", "Portland"), ("REDLIGH", "Red Light District"),
            ("TAXI", "Taxi"), ("LM1", "Luigi's Girls")));
        game.WriteFile("data/gta3.zon", "zone", "IND_ZON, 0, -1000, -1000, -100, 1000, 1000, 100, 1",
            "REDLIGH, 0, 0, 0, -100, 100, 100, 100, 1", "end");
        game.WriteFile("data/default.ide", "cars", "110, taxi, taxi, car, TAXI, TAXI, 0", "end");
        game.WriteFile("data/main.scm", ClassicScm(Concat(Op(0x03A4, "LM1"), PrintBig("LM1", 2), Pad(40))));
        return game;
    }

    private static IGameSession Attach(StandInGame game) =>
        new Gta3Integration().Attach(Process.GetProcessById(game.Start().Id), new GameSettings())!;

    [Fact]
    public async Task PresenceFollowsTheGameFromAttachToExit()
    {
        using var game = Install();
        var config = new AppConfig { PollIntervalMs = 250, ProcessScanIntervalMs = 250 };
        config.Presence.ShowElapsedTime = false;
        config.For(GameId.Gta3).Assets.LargeImage = "gta3_art";
        await using var peer = new DiscordPeer();
        await using var publisher = new PresencePublisher();
        await using var service = new PresenceService([new Gta3Integration()], publisher, () => config);
        var process = game.Start();
        service.Start();
        // The peer prints details | state | large_image | large_text | start. Start is empty
        // because elapsed time is off, which leaves the trailing separator.
        const string Card = " | gta3_art | Grand Theft Auto III · 50% complete | ";

        Assert.True(await peer.Received("GTA III · Free roam | Red Light District, Portland" + Card));
        // Setting the byte at Ped + 0x314 is what makes the Taxi (model 110) appear in the state
        // line.
        game.Set(Ped + 0x314, 1);
        Assert.True(await peer.Received("GTA III · Free roam | Red Light District, Portland · Taxi" + Card));
        // Sets the on-a-mission variable at script space + Flag, which turns Free roam into the
        // LM1 title from the GXT table.
        game.Set(V.ScriptSpace.Address + Flag, 1u);
        const string Mission = "GTA III · Mission: Luigi's Girls | Red Light District, Portland · Taxi" + Card;
        Assert.True(await peer.Received(Mission));

        service.Paused = true;
        Assert.True(await peer.Received("cleared"));
        service.Paused = false;
        // After resume the same mission presence is sent again, so it appears twice.
        Assert.True(await DiscordPeer.Eventually(() => peer.Lines.Count(l => l == Mission) == 2));

        process.Kill();
        // Killing the game clears the presence a second time, and the service returns to waiting
        // with no snapshot.
        Assert.True(await DiscordPeer.Eventually(() => peer.Lines.Count(l => l == "cleared") == 2));
        Assert.Equal("Waiting for a supported game", service.Status);
        Assert.Null(service.LastSnapshot);
    }

    [Fact]
    public void Version10GetsBasicPresenceWithTheNotSupportedText()
    {
        using var game = Install(v11: false);
        using var session = Attach(game);

        var snapshot = session.Poll();
        var activity = PresenceFormatter.Format(snapshot, "Grand Theft Auto III", "GTA III", new(), new());

        Assert.Equal("1.0", snapshot.VersionLabel);
        Assert.Equal("GTA III · In game", activity.Details);
        Assert.Equal("Grand Theft Auto III · this game version is not supported for detailed presence", activity.Assets!.LargeText);
    }

    [Fact]
    public void ResolverFollowsARelocatedBaseAndDisablesOnlyAVariableWhoseSiteDisagrees()
    {
        // Delta is how far the module is moved from the preferred base. The site at 0x402000 holds
        // the relocated address and so agrees, while the one at 0x402004 holds the unrelocated
        // address and disagrees, giving null. A variable with no site is shifted by Delta without
        // a check.
        const uint Base = 0x10000000, Delta = Base - StandInGame.PreferredBase;
        using var game = new StandInGame("relocated.exe", 0x10000);
        game.Set(0x402000, 0x401000 + Delta);
        game.Set(0x402004, 0x401004u);
        using var memory = ProcessMemory.Open(game.Start(Base).Id);
        var resolver = new AddressResolver(memory, StandInGame.PreferredBase);

        Assert.Equal(Base, memory.MainModuleBase);
        Assert.Equal(Path.Combine(game.Folder, "relocated.exe"), memory.MainModulePath);
        Assert.Equal(0x401000 + Delta, resolver.Resolve(new GlobalVariable("checked", 0x401000, 0x402000)));
        Assert.Null(resolver.Resolve(new GlobalVariable("disagrees", 0x401004, 0x402004)));
        Assert.Equal(0x401008 + Delta, resolver.Resolve(new GlobalVariable("unchecked", 0x401008)));
    }

    [Fact]
    public void ModeIsMenuOverWastedOrBustedOverCutscene()
    {
        using var game = Install();
        using var session = Attach(game);
        game.Set(V.MenuActive.Address, 1);
        // Players + 0xD8 is the player state: 1 is Wasted and 2 is Busted, as the asserts below
        // show.
        game.Set(V.Players.Address + 0xD8, 1);
        game.Set(V.CutsceneRunning.Address, 1);

        Assert.Equal(GameMode.Paused, session.Poll().Mode);
        game.Set(V.MenuActive.Address, 0);
        Assert.Equal(GameMode.Wasted, session.Poll().Mode);
        game.Set(V.Players.Address + 0xD8, 2);
        Assert.Equal(GameMode.Busted, session.Poll().Mode);
        game.Set(V.Players.Address + 0xD8, 0);
        Assert.Equal(GameMode.Cutscene, session.Poll().Mode);
        game.Set(V.CutsceneRunning.Address, 0);
        Assert.Equal(GameMode.Playing, session.Poll().Mode);

        // A zero Players pointer means no ped, which gives Loading, or MainMenu with the menu up.
        // Game state 8 then gives Loading and 3 gives StartingUp, whatever the ped.
        game.Set(V.Players.Address, 0u);
        Assert.Equal(GameMode.Loading, session.Poll().Mode);
        game.Set(V.MenuActive.Address, 1);
        Assert.Equal(GameMode.MainMenu, session.Poll().Mode);
        game.Set(V.GameState.Address, 8u);
        Assert.Equal(GameMode.Loading, session.Poll().Mode);
        game.Set(V.GameState.Address, 3u);
        Assert.Equal(GameMode.StartingUp, session.Poll().Mode);
    }

    [Fact]
    public void OnAMissionFlagMustBeAnAlignedOffsetInsideMainScriptSpace()
    {
        using var game = Install();
        using var session = Attach(game);

        Assert.Equal(PlayerActivity.FreeRoam, session.Poll().Activity);
        game.Set(V.ScriptSpace.Address + Flag, 1u);
        // Each tuple element calls Poll, so the activity and the title come from two separate
        // polls.
        Assert.Equal((PlayerActivity.Mission, "Luigi's Girls"), (session.Poll().Activity, session.Poll().MissionTitle));
        // Zero, an unaligned offset and 0x20000 are each rejected, giving Unknown with no title
        // rather than FreeRoam.
        foreach (var flag in new uint[] { 0, Flag + 2, 0x20000 })
        {
            game.Set(V.OnAMissionFlag.Address, flag);
            Assert.Equal((PlayerActivity.Unknown, null), (session.Poll().Activity, session.Poll().MissionTitle));
        }
    }
}
