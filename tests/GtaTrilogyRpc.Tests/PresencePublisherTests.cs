/*
 * Checks PresencePublisher against DiscordPeer, whose Lines record the handshake, each activity
 * sent and each clear. Each activity line reads details | state | large image | large text |
 * start. Update hands the publisher an application id and an activity. Sending, coalescing,
 * reconnecting and retrying happen in the background, so the tests wait on peer.Received or
 * DiscordPeer.Eventually instead of asserting at once. The "Discord pipe" collection keeps this
 * class and SanAndreasTests from running at the same time.
 */
using System.IO.Pipes;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Stubs.Discord;

namespace GtaTrilogyRpc.Tests;

[Collection("Discord pipe")]
public class PresencePublisherTests
{
    /// <summary>
    /// Sent as the handshake client_id; a later test switches to a second id.
    /// </summary>
    private const string AppId = "123456789012345678";

    private static DiscordActivity Activity(string details, string? state = null) => new()
    {
        Details = details,
        State = state,
        Timestamps = new ActivityTimestamps { Start = 1_700_000_000_000 },
        Assets = new ActivityAssets { LargeImage = "gta3_logo", LargeText = "Grand Theft Auto III" },
    };

    [Fact]
    public async Task UpdatesReachDiscordCoalescedAndUnchangedOnesAreNotResent()
    {
        await using var peer = new DiscordPeer();
        await using var publisher = new PresencePublisher();

        // The first update triggers the connection and handshake, then sends the activity.
        publisher.Update(AppId, Activity("GTA III · Free roam", "Portland"));
        Assert.True(await peer.Received("GTA III · Free roam | Portland | gta3_logo | Grand Theft Auto III | 1700000000000"));
        Assert.Equal("Connected to Discord as Tester", publisher.Status);

        // Two updates in quick succession are coalesced, so only Busted reaches the peer.
        publisher.Update(AppId, Activity("GTA III · Wasted"));
        publisher.Update(AppId, Activity("GTA III · Busted"));
        Assert.True(await peer.Received("GTA III · Busted |  | gta3_logo | Grand Theft Auto III | 1700000000000"));

        // After the pause the caller sends the same Busted activity again. The final line list
        // shows it only once, so it must not be resent.
        await Task.Delay(4200);
        publisher.Update(AppId, Activity("GTA III · Busted"));
        await Task.Delay(1000);
        publisher.Clear();
        Assert.True(await peer.Received("cleared"));

        // The handshake happens once, before the first activity.
        Assert.Equal([
            "handshake: client_id " + AppId,
            "GTA III · Free roam | Portland | gta3_logo | Grand Theft Auto III | 1700000000000",
            "GTA III · Busted |  | gta3_logo | Grand Theft Auto III | 1700000000000",
            "cleared",
        ], peer.Lines);
    }

    [Fact]
    public async Task WithoutDiscordItRetriesUntilThePipeAppears()
    {
        await using var publisher = new PresencePublisher();
        // No peer exists yet, so the publisher reports Discord as not running and keeps retrying.
        publisher.Update(AppId, Activity("GTA III · Loading"));

        Assert.True(await DiscordPeer.Eventually(() => publisher.Status.StartsWith("Discord unavailable: Discord is not running")));

        // Once a peer listens, the pending Loading activity is delivered without a new Update.
        await using var peer = new DiscordPeer();
        Assert.True(await peer.Received("GTA III · Loading |  | gta3_logo | Grand Theft Auto III | 1700000000000", 15));
    }

    [Fact]
    public async Task ANewApplicationIdClearsTheOldPresenceAndReconnects()
    {
        await using var peer = new DiscordPeer();
        await using var publisher = new PresencePublisher();

        publisher.Update(AppId, Activity("GTA III · Free roam"));
        Assert.True(await peer.Received("GTA III · Free roam |  | gta3_logo | Grand Theft Auto III | 1700000000000"));
        publisher.Update("876543210987654321", Activity("GTA III · Free roam"));

        // Five lines are expected: the first handshake and activity, then a clear of the old
        // presence, a handshake with the new id, and the activity again.
        Assert.True(await DiscordPeer.Eventually(() => peer.Lines.Count == 5));
        Assert.Equal(["cleared", "handshake: client_id 876543210987654321", "GTA III · Free roam |  | gta3_logo | Grand Theft Auto III | 1700000000000"],
            peer.Lines.Skip(2));
    }

    [Fact]
    public async Task AHandshakeAnsweredWithCloseFailsWithDiscordsMessage()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The test serves the pipe itself, so it can answer the handshake with a Close frame.
        await using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        await using (var publisher = new PresencePublisher())
        {
            publisher.Update(AppId, Activity("GTA III · Free roam"));
            await pipe.WaitForConnectionAsync(cts.Token);
            // Reads the handshake frame and discards it.
            await StandInDiscord.ReadFrameAsync(pipe, cts.Token);
            await StandInDiscord.WriteFrameAsync(pipe, StandInDiscord.Close, """{"code":4000,"message":"Invalid Client ID"}""", cts.Token);

            // The message text from the Close frame is carried into Status.
            Assert.True(await DiscordPeer.Eventually(() => publisher.Status == "Discord unavailable: Discord rejected the handshake: Invalid Client ID"));
        }
    }
}
