/*
 * Runs SanAndreasIntegration against a StandInGame process. Install fills the image with the
 * fields a session reads and writes text, zone, vehicle, script and save files into the folder.
 * Attach starts the process and attaches a session directly. The first test instead runs the whole
 * PresenceService with PresencePublisher and DiscordPeer, and changes memory while the service
 * polls. Each assertion traces a memory value through to a snapshot field or a presence line.
 */
using System.Diagnostics;
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Services;
using GtaTrilogyRpc.Games.SanAndreas;
using static GtaTrilogyRpc.Tests.TestData;

namespace GtaTrilogyRpc.Tests;

[Collection("Discord pipe")]
public class SanAndreasTests
{
    /// <summary>
    /// Every version address used below comes from this table.
    /// </summary>
    private static readonly SaVersion V = SaVersions.SteamNewR2;
    /// <summary>
    /// All of these lie inside the image, whose end is 0x400000 + 0x930000 = 0xD30000. Flag is an
    /// offset into script space, not an address.
    /// </summary>
    private const uint Ped = 0xD20000, Matrix = 0xD21000, Car = 0xD22000, Script = 0xD23000, Flag = 0x40;

    // A Steam 2014 install: in game, on foot on Grove Street, live stats at 50%, the mission
    // script GROVE2 running but the on-a-mission flag clear; and a save at 25% in its own folder.
    private static (StandInGame Game, string Saves) Install()
    {
        var game = new StandInGame("gta_sa.exe", 0x930000);
        game.PeHeader(0x547CD2E9);
        // Writes each version field's address at its VerifySite, so reading the pointer at each
        // site gives the expected address.
        foreach (var v in new[] { V.GameState, V.MenuActive, V.LoadingScreenActive, V.CutsceneRunning, V.Players,
                     V.ScriptSpace, V.OnAMissionFlag, V.ActiveScripts, V.StatsFloat })
            game.Set(v.VerifySite!.Value, v.Address);
        game.Set(V.GameState.Address, 9u);
        game.Set(V.Players.Address, Ped);
        // Ped + 0x14 points to the matrix. Its position at +0x30 is 2400, -1700, inside GAN1 (x
        // 2222..2632, y -1852..-1600).
        game.Set(Ped + 0x14, Matrix);
        game.Set(Matrix + 0x30, 2400f, -1700f, 13f);
        // The placement at Ped + 0x04 is 2400, -1400, which is inside ELCO instead, so the two
        // position sources can be told apart.
        game.Set(Ped + 0x04, 2400f, -1400f, 13f);
        game.Set(Ped + 0x58C, Car);
        // Model id 400 is looked up in vehicles.ide, which gives key LANDSTK and the name
        // Landstalker.
        game.Set(Car + 0x22, BitConverter.GetBytes((short)400));
        // The mission flag field holds an offset into script space. The flag itself, at
        // ScriptSpace + 0x40, stays 0 until the first test sets it.
        game.Set(V.OnAMissionFlag.Address, Flag);
        game.Set(V.ActiveScripts.Address, Script);
        game.Set(Script + 0x08, "GROVE2");
        game.Set(Script + 0xDC, 1);
        // 60 of 120 gives the live 50%.
        game.Set(V.StatsFloat.Address, 60f, 120f);

        game.WriteFile("text/american.gxt", SaGxt(false, ("LA", "Los Santos"), ("GAN1", "Grove Street"), ("ELCO", "East Los Santos"),
            ("LANDSTK", "Landstalker"), ("GRO2", "Sweet & Kendl")));
        game.WriteFile("data/info.zon", "zone", "LA, 0, 44, -2900, -100, 2997, -630, 900, 0, LA",
            "GAN1, 0, 2222, -1852, -100, 2632, -1600, 900, 0, GAN1", "ELCO, 0, 2222, -1600, -100, 2632, -1300, 900, 0, ELCO", "end");
        game.WriteFile("data/vehicles.ide", "cars", "400, landstal, landstal, car, LANDSTAL, LANDSTK, null", "end");
        game.WriteFile("data/script/main.scm", SaScm(Concat(Op(0x03A4, "GROVE2", sa: true), Op(0x0318, "GRO2", sa: true))));

        var saves = Path.Combine(game.Folder, "User Files");
        // 30 of 120 gives 25% in the save, which differs from the live 50%.
        game.WriteFile("User Files/GTASAsf1.b", SaSave(30, 120, "Grove Street"));
        return (game, saves);
    }

    private static IGameSession Attach(StandInGame game, GameSettings settings) =>
        new SanAndreasIntegration().Attach(Process.GetProcessById(game.Start().Id), settings);

    [Fact]
    public async Task PresenceFollowsTheGameWithCompletionFromTheSaveFile()
    {
        var (game, saves) = Install();
        using var _ = game;
        var config = new AppConfig { PollIntervalMs = 250, ProcessScanIntervalMs = 250 };
        config.Presence.ShowElapsedTime = false;
        config.For(GameId.SanAndreas).UserFilesDirectory = saves;
        // The SaveFile preference makes the card show 25% even though live stats read 50%.
        config.For(GameId.SanAndreas).CompletionSource = CompletionSourcePreference.SaveFile;
        await using var peer = new DiscordPeer();
        await using var publisher = new PresencePublisher();
        await using var service = new PresenceService([new SanAndreasIntegration()], publisher, () => config);
        game.Start();
        service.Start();
        // The last field is empty because elapsed time is turned off.
        const string Card = " | sa_logo | Grand Theft Auto: San Andreas · 25% complete | ";

        Assert.True(await peer.Received("San Andreas · Free roam | Grove Street, Los Santos" + Card));
        // Setting 3 at Ped + 0x2F turns the district into "Indoors"; setting 0 restores it.
        game.Set(Ped + 0x2F, 3);
        Assert.True(await peer.Received("San Andreas · Free roam | Indoors, Los Santos" + Card));
        game.Set(Ped + 0x2F, 0);
        // The vehicle appears only once Ped + 0x46C is set; the pointer at Ped + 0x58C alone did
        // not show it.
        game.Set(Ped + 0x46C, 0x100u);
        Assert.True(await peer.Received("San Andreas · Free roam | Grove Street, Los Santos · Landstalker" + Card));
        // Setting the flag, not merely having GROVE2 running, turns free roam into the mission,
        // titled through key GRO2.
        game.Set(V.ScriptSpace.Address + Flag, 1u);
        Assert.True(await peer.Received("San Andreas · Mission: Sweet & Kendl | Grove Street, Los Santos · Landstalker" + Card));
    }

    [Fact]
    public void PositionComesFromTheMatrixElseFromThePlacement()
    {
        var (game, _) = Install();
        using var __ = game;
        using var session = Attach(game, new GameSettings());

        Assert.Equal("Grove Street", session.Poll().District);
        // With a null matrix pointer the placement position is used, and it lies in ELCO.
        game.Set(Ped + 0x14, 0u);
        Assert.Equal("East Los Santos", session.Poll().District);
    }

    [Fact]
    public void AutoCompletionFallsBackToTheSaveWhenLiveStatsCannotBeRead()
    {
        var (game, saves) = Install();
        using var _ = game;
        using var session = Attach(game, new GameSettings { UserFilesDirectory = saves });

        Assert.Equal(new CompletionInfo(50, CompletionSource.LiveStats, null), session.Poll().Completion);
        // Zeroing the stats total makes live completion unreadable, so the default setting falls
        // back to the newest save.
        game.Set(V.StatsFloat.Address + 4, 0f);
        Assert.Equal(new CompletionInfo(25, CompletionSource.SaveFile, Path.Combine(saves, "GTASAsf1.b")), session.Poll().Completion);
    }

    [Fact]
    public void Version10UsIsRecognisedByItsMarker()
    {
        // A smaller image with another PE timestamp. The value written at 0x82457C is the marker
        // that identifies this version.
        using var game = new StandInGame("gta_sa.exe", 0x890000);
        game.PeHeader(0x42F2A0E8);
        game.Set(0x82457C, 0x94BFu);
        // 7 in this version's game-state field reads as the main menu.
        game.Set(SaVersions.V10US.GameState.Address, 7u);
        using var session = Attach(game, new GameSettings());

        var snapshot = session.Poll();

        Assert.Equal(("1.0 US", GameMode.MainMenu), (snapshot.VersionLabel, snapshot.Mode));
    }
}
