/*
 * Runs StandInDiscord.ServeAsync inside the test process as a user named Tester and collects each
 * printed line in a concurrent queue, which tests poll through Received or Eventually. Disposing
 * cancels the server loop and waits for it to end.
 */
using System.Collections.Concurrent;
using GtaTrilogyRpc.Stubs.Discord;

namespace GtaTrilogyRpc.Tests;

// The stand-in Discord serving discord-ipc-0 in this process; Lines holds what it printed.
internal sealed class DiscordPeer : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _serving;
    private readonly ConcurrentQueue<string> _lines = new();

    public DiscordPeer() => _serving = StandInDiscord.ServeAsync("Tester", _lines.Enqueue, _cts.Token);

    public IReadOnlyList<string> Lines => _lines.ToArray();

    /// <summary>
    /// Checks the condition every 50 ms until the deadline, then once more, so a condition met
    /// right at the end still counts.
    /// </summary>
    public static Task<bool> Eventually(Func<bool> condition, int seconds = 10) => Task.Run(async () =>
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
            if (condition())
                return true;
        return condition();
    });

    public Task<bool> Received(string line, int seconds = 10) => Eventually(() => _lines.Contains(line), seconds);

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _serving;
    }
}

[CollectionDefinition("Discord pipe", DisableParallelization = true)]
public class DiscordPipeCollection;
