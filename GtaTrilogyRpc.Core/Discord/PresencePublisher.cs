/*
 * Runs one background loop, started by the constructor, that brings Discord in line with the
 * latest requested state. Update stores the desired application ID and activity under _gate and
 * releases _signal. Each pass of the loop runs SyncOnceAsync, which switches or opens the
 * connection, skips sends that would change nothing, and sends at most once every 4 seconds.
 * Failures dispose the client and retry after a delay that doubles from 5 to 30 seconds and resets
 * after the next successful pass. Only the latest requested values are kept, so several updates
 * between passes produce a single send.
 */
namespace GtaTrilogyRpc.Core.Discord;

// Keeps the Discord IPC connection alive in the background and applies presence updates requested by the app,
// retrying with backoff while Discord isn't running. Updates requested in quick succession are coalesced.
public sealed class PresencePublisher : IAsyncDisposable
{
    private static readonly TimeSpan MinUpdateSpacing = TimeSpan.FromSeconds(4); // Discord rate-limits SET_ACTIVITY
    private static readonly TimeSpan MinRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    private readonly DiscordIpcClient _client = new();
    private readonly Task _loop;
    private readonly object _gate = new();
    /// <summary>
    /// Each Release adds to the count, so extra releases just cause extra passes that find nothing
    /// to change.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();

    private string? _desiredAppId;
    private DiscordActivity? _desiredActivity;
    private DiscordActivity? _sentActivity;
    /// <summary>
    /// Needed because a null _sentActivity can mean either that a clear was sent or that nothing
    /// has been sent on this connection yet.
    /// </summary>
    private bool _sentAnything;
    /// <summary>
    /// Starting at MinValue means the first send is never held back by the spacing check.
    /// </summary>
    private DateTime _lastSend = DateTime.MinValue;
    private TimeSpan _retryDelay = MinRetryDelay;

    public string Status { get; private set; } = "Idle";

    public event Action<string>? StatusChanged;

    public PresencePublisher()
    {
        _loop = Task.Run(RunAsync);
    }

    // Requests the given presence for the given Discord application. A null appId clears the presence and
    // disconnects from Discord (used while no game is running).
    public void Update(string? applicationId, DiscordActivity? activity)
    {
        lock (_gate)
        {
            // A blank ID counts as null, and the activity is then dropped too, so the only state
            // that can be requested without an application is "nothing".
            _desiredAppId = string.IsNullOrWhiteSpace(applicationId) ? null : applicationId.Trim();
            _desiredActivity = _desiredAppId is null ? null : activity;
        }
        _signal.Release();
    }

    public void Clear() => Update(null, null);

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan? wait = null;
            try
            {
                wait = await SyncOnceAsync(ct);
                // Any pass that completes without throwing resets the backoff, including a pass
                // that only scheduled a delayed send.
                _retryDelay = MinRetryDelay;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                await _client.DisposeAsync();
                // Forces a fresh send after the next reconnect, even if the activity itself has
                // not changed.
                _sentAnything = false;

                var status = "Discord unavailable: " + ex.Message;
                // A new failure message is logged as a warning, and repeats of the same message go
                // to debug. Successive retry waits run 5, 10, 20, 30, 30 seconds.
                if (status != Status)
                    Diagnostics.Log.Warn($"Discord sync failed; retrying every {MinRetryDelay.TotalSeconds:0}-{MaxRetryDelay.TotalSeconds:0}s", ex);
                else
                    Diagnostics.Log.Debug("Discord still unavailable: " + ex.Message);
                SetStatus(status);

                wait = _retryDelay;
                _retryDelay = TimeSpan.FromTicks(Math.Min(_retryDelay.Ticks * 2, MaxRetryDelay.Ticks));
            }

            try
            {
                // A timed wait that ends without a signal still starts the next pass, which is how
                // delayed sends and retries happen; an Update wakes the loop early.
                if (wait is { } w)
                    await _signal.WaitAsync(w, ct);
                else
                    await _signal.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<TimeSpan?> SyncOnceAsync(CancellationToken ct)
    {
        string? appId;
        DiscordActivity? activity;
        lock (_gate)
        {
            appId = _desiredAppId;
            activity = _desiredActivity;
        }

        // Switching Discord applications: clear the old presence first.
        if (_client.IsConnected && _client.ApplicationId != appId)
        {
            try
            {
                await _client.SetActivityAsync(null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
            await _client.DisposeAsync();
            _sentAnything = false;
            SetStatus("Idle");
        }

        if (appId is null)
            return null; // nothing to publish; wait for an update request

        if (!_client.IsConnected)
        {
            await _client.ConnectAsync(appId, ct);
            _sentAnything = false;
            SetStatus("Connected to Discord" + (_client.UserName is { } u ? " as " + u : ""));
            Diagnostics.Log.Info("Connected to Discord (application " + appId + ")");
        }

        // An activity equal to the last one sent on this connection is not sent again.
        if (_sentAnything && Equals(activity, _sentActivity))
            return null; // already up to date; wait for the next event or update

        // If the last send was 1 second ago, this returns 3 seconds. The loop then wakes at that
        // point, or earlier on an Update, and re-reads the latest desired state.
        var since = DateTime.UtcNow - _lastSend;
        if (since < MinUpdateSpacing)
            return MinUpdateSpacing - since; // apply a coalesced update shortly

        await _client.SetActivityAsync(activity, ct);
        // These are updated only after Discord confirms the command, so a failed send is retried
        // with the same activity.
        _lastSend = DateTime.UtcNow;
        _sentActivity = activity;
        _sentAnything = true;
        Diagnostics.Log.Debug(activity is null ? "Presence cleared" : $"Presence: {activity.Details} | {activity.State} | {activity.Assets?.LargeText}");
        return null;
    }

    private void SetStatus(string status)
    {
        if (status == Status)
            return;
        Status = status;
        StatusChanged?.Invoke(status);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancellation makes RunAsync leave its loop, and awaiting the loop ensures no pass is
        // still using the client below.
        _cts.Cancel();
        try
        {
            await _loop;
        }
        catch (OperationCanceledException)
        {
        }

        // Best-effort clear before letting go.
        try
        {
            // A separate 2-second token is needed because _cts is already cancelled at this point.
            if (_client.IsConnected)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _client.SetActivityAsync(null, timeout.Token);
            }
        }
        catch (Exception)
        {
        }
        await _client.DisposeAsync();
        _cts.Dispose();
    }
}
