using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace GtaTrilogyRpc.Core.Games;

/// <summary>Behaviour shared by every game integration.</summary>
public abstract class GameSessionBase : IGameSession
{
    public GameId Game { get; }

    public int ProcessId { get; }

    protected Process Process { get; }

    protected DateTimeOffset SessionStart { get; }

    protected GameSessionBase(GameId game, Process process)
    {
        Game = game;
        Process = process;
        ProcessId = process.Id;
        SessionStart = TryGetStartTime(process) ?? DateTimeOffset.Now;

        // Processes found by name open their handle lazily. Force it now so later exit checks
        // use it; a failure here is tolerated and shows up as an exited game on the next tick.
        try
        {
            // Reading the handle opens it now, while the process is known to be this game.
            _ = process.SafeHandle;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    public abstract GameSnapshot Poll();

    // A process that can no longer be queried is treated as gone, so the session ends.
    public bool HasExited
    {
        get
        {
            try
            {
                // Any failure to query the process counts as exited, so Tick ends the session and
                // does not keep polling.
                return Process.HasExited;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return true;
            }
        }
    }

    // Null while the process is running or when its exit code can't be read.
    public int? ExitCode
    {
        get
        {
            try
            {
                return Process.HasExited ? Process.ExitCode : null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return null;
            }
        }
    }

    // The start time can be unavailable, e.g. for a game running as administrator while the
    // tool runs as the user.
    private static DateTimeOffset? TryGetStartTime(Process p)
    {
        try
        {
            // StartTime is local time, so the offset carries the local zone; Format turns it into
            // Unix milliseconds.
            return new DateTimeOffset(p.StartTime);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    public virtual void Dispose()
    {
        // The session owns the Process handed in at attach and disposes it here.
        Process.Dispose();
        GC.SuppressFinalize(this);
    }
}
