using System.Diagnostics;
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Presence;

namespace GtaTrilogyRpc.Core.Services;

/// <summary>
/// Ties everything together: finds a running game, reads it, formats presence and publishes it to
/// Discord. It tries the supported games in the order given and follows the first one it can
/// attach to, dropping back to waiting when the game closes.
/// </summary>
public sealed class PresenceService : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly IReadOnlyList<IGameIntegration> _integrations;
    private readonly PresencePublisher _publisher;
    private readonly Func<AppConfig> _config;

    // Processes we couldn't attach to, with when the attach failed. Retrying every couple of
    // seconds would spam the log with the same warning for as long as the game is open.
    private readonly Dictionary<int, DateTime> _failedAttach = [];
    private const int WindowsErrorAccessDenied = 5;

    // Of the failed attaches above, those failing with access-denied specifically. The status
    // for these is set on every scan, so it stays shown for as long as the game is open instead
    // of only when an attach is retried.
    private readonly HashSet<int> _accessDenied = [];

    /// <summary>
    /// Set once by Start; DisposeAsync awaits it so shutdown waits for the loop to finish.
    /// </summary>
    private Task? _loop;
    private IGameSession? _session;
    private IGameIntegration? _sessionIntegration;
    /// <summary>
    /// Volatile because the setter runs on the caller's thread while Tick reads it on the loop
    /// thread.
    /// </summary>
    private volatile bool _paused;
    // Held by the setter and by Tick's check-and-publish, so a pause can't land between the two.
    private readonly object _pauseGate = new();

    public event Action<string>? StatusChanged;

    public bool Paused
    {
        get => _paused;
        set
        {
            lock (_pauseGate)
            {
                _paused = value;
                if (value)
                {
                    // Pausing clears presence at once; resuming leaves it to the next Tick to publish
                    // again.
                    _publisher.Clear();
                }
            }
        }
    }

    /// <summary>Current status for the tray menu, e.g. "Waiting for a supported game".</summary>
    public string Status { get; private set; } = "Waiting for a supported game";

    /// <summary>The most recent poll result, for the diagnostics window.</summary>
    public GameSnapshot? LastSnapshot { get; private set; }

    public PresenceService(IReadOnlyList<IGameIntegration> integrations, PresencePublisher publisher, Func<AppConfig> config)
    {
        _integrations = integrations;
        _publisher = publisher;
        _config = config;
    }

    public void Start()
    {
        // Idempotent: a second call must not spin up a second scanning loop on top of the first.
        _loop ??= Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        Log.Info("Presence service started; supported games: " +
            string.Join(", ", _integrations.Select(i => i.DisplayName)));

        while (!ct.IsCancellationRequested)
        {
            var config = _config();
            int delay;
            try
            {
                if (_session is null)
                {
                    TryAttach(config);
                    // A successful attach gives no delay, so the first poll runs straight away
                    // instead of after a scan interval.
                    delay = _session is null ? config.ProcessScanIntervalMs : 0;
                }
                else
                {
                    Tick(config);
                    delay = config.PollIntervalMs;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error in presence loop", ex);
                // Dropping the session on any unexpected error makes the next pass rescan from
                // scratch instead of polling a session left in an unknown state.
                EndSession("internal error");
                // The config read at the top of this pass is used even on error, so a change to
                // the intervals takes effect from the next pass.
                delay = config.ProcessScanIntervalMs;
            }

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait is the normal shutdown path; the loop exits and the
                // session is ended below.
                break;
            }
        }

        // Ends the session on the loop's own thread, so DisposeAsync waits for presence to be
        // cleared before it disposes the token source.
        EndSession("shutting down");
    }

    private void TryAttach(AppConfig config)
    {
        // PIDs of the supported processes seen on this scan.
        var seen = new HashSet<int>();
        string? blockedStatus = null;
        try
        {
            ScanForGames(config, seen, ref blockedStatus);
        }
        finally
        {
            // Every exit path funnels through here so the status can't get stuck on a stale
            // line after the game has since been closed.
            foreach (var pid in _failedAttach.Keys.Where(p => !seen.Contains(p)).ToList())
            {
                _failedAttach.Remove(pid);
                _accessDenied.Remove(pid);
            }

            if (_session is null)
            {
                // The access-denied hint wins over the plain waiting text, but only while no
                // session was attached on this scan.
                SetStatus(blockedStatus ?? "Waiting for a supported game");
            }
        }
    }

    // Scans each enabled game's processes and attaches to the first one it can. Before this
    // returns, blockedStatus holds the access-denied hint if a game is running as administrator,
    // so the status can show it while nothing could be followed.
    private void ScanForGames(AppConfig config, HashSet<int> seen, ref string? blockedStatus)
    {
        foreach (var integration in _integrations)
        {
            if (!config.For(integration.Id).Enabled)
            {
                continue;
            }

            foreach (var processName in integration.ProcessNames)
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    // Recorded before the backoff check so a process still in backoff is not
                    // pruned from the failure tables.
                    seen.Add(process.Id);

                    if (_failedAttach.TryGetValue(process.Id, out var retryAfter)
                        && DateTime.UtcNow - retryAfter < TimeSpan.FromSeconds(30))
                    {
                        if (_accessDenied.Contains(process.Id))
                        {
                            // Set again on every scan during backoff, so the hint stays shown
                            // instead of appearing only when the attach is retried.
                            blockedStatus = AccessDeniedStatus(integration);
                        }

                        // Each Process from GetProcessesByName holds its own handle; any not
                        // handed to Attach is disposed here or after a successful attach.
                        process.Dispose();
                        continue;
                    }

                    try
                    {
                        var gameConfig = config.For(integration.Id);
                        var settings = new GameSettings
                        {
                            UserFilesDirectory = gameConfig.UserFilesDirectory,
                            CompletionSource = gameConfig.CompletionSource,
                        };

                        // On success the Process is handed to the session, which owns and disposes
                        // it.
                        _session = integration.Attach(process, settings);
                        _sessionIntegration = integration;
                        _failedAttach.Remove(process.Id);
                        _accessDenied.Remove(process.Id);
                        Log.Info($"Attached to {integration.DisplayName} ({processName}.exe, PID {process.Id})");
                        SetStatus(integration.DisplayName + " detected");
                        foreach (var other in processes.Where(p => p != process))
                        {
                            other.Dispose();
                        }

                        // Stops at the first successful attach; integrations earlier in the list,
                        // and process names earlier within one, take precedence.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The warning is logged only on a PID's first failure, so retries every 30
                        // seconds don't repeat it in the log.
                        var firstFailure = !_failedAttach.ContainsKey(process.Id);
                        _failedAttach[process.Id] = DateTime.UtcNow;

                        if (ex is System.ComponentModel.Win32Exception { NativeErrorCode: WindowsErrorAccessDenied })
                        {
                            if (firstFailure)
                            {
                                Log.Warn(
                                    $"Access denied reading {processName}.exe (PID {process.Id}). The game is probably running as administrator; " +
                                    "run GTA Trilogy RPC as administrator too, or turn off \"Run as administrator\" for the game.");
                            }

                            _accessDenied.Add(process.Id);
                            blockedStatus = AccessDeniedStatus(integration);
                        }
                        else if (firstFailure)
                        {
                            Log.Warn($"Could not attach to {processName}.exe (PID {process.Id})", ex);
                        }

                        process.Dispose();
                    }
                }
            }
        }
    }

    private static string AccessDeniedStatus(IGameIntegration integration) =>
        $"{integration.DisplayName} is running as administrator — start GTA Trilogy RPC as administrator too";

    private void Tick(AppConfig config)
    {
        // Tick is only called while a session exists, so both fields are set.
        var session = _session!;
        var integration = _sessionIntegration!;

        if (session.HasExited)
        {
            EndSession("game exited");
            return;
        }

        var gameConfig = config.For(integration.Id);

        if (!gameConfig.Enabled)
        {
            EndSession("disabled in configuration");
            return;
        }

        var snapshot = session.Poll();
        LastSnapshot = snapshot;
        var activity = PresenceFormatter.Format(snapshot, integration.DisplayName, integration.ShortName,
            config.Presence, gameConfig.Assets);
        SetStatus($"{integration.DisplayName}: {activity.Details}" + (activity.State is null ? "" : $" · {activity.State}"));

        lock (_pauseGate)
        {
            if (!_paused)
            {
                // Polling and the status line keep running while paused; only publishing is skipped.
                _publisher.Update(gameConfig.EffectiveApplicationId, activity);
            }
        }
    }

    private void EndSession(string reason)
    {
        if (_session is null)
        {
            return;
        }

        var game = _sessionIntegration?.DisplayName ?? "game";
        // A nonzero exit code is logged in hex, e.g. 0xC0000005, and null or zero adds nothing.
        var suffix = _session.ExitCode is { } code && code != 0
            ? $", exit code 0x{code:X} (possible crash)"
            : "";
        Log.Info($"Detached from {game}: {reason}{suffix}");

        _session.Dispose();
        _session = null;
        _sessionIntegration = null;
        LastSnapshot = null;
        _publisher.Clear();
        SetStatus("Waiting for a supported game");
    }

    private void SetStatus(string status)
    {
        // Listeners are notified only when the text changes, since Tick sets it on every poll.
        if (status == Status)
        {
            return;
        }

        Status = status;
        StatusChanged?.Invoke(status);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null)
        {
            // Waiting here lets the loop run EndSession before the token source is disposed.
            await _loop;
        }

        _cts.Dispose();
    }
}
