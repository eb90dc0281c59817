using System.Diagnostics;

namespace GtaTrilogyRpc.Core.Games;

public enum GameId
{
    /// <summary>
    /// Serialized by name (JsonStringEnumConverter and dictionary keys), so renaming a member
    /// breaks existing config files.
    /// </summary>
    Gta3,
    ViceCity,
    SanAndreas,
}

public enum GameMode
{
    Unknown,
    StartingUp,
    MainMenu,
    Loading,
    Playing,
    Paused,
    Cutscene,
    Wasted,
    Busted,
}

// "Playing" carries a finer activity so the presence mapping can talk about missions when it can.
public enum PlayerActivity
{
    Unknown,
    FreeRoam,
    Mission,
}

public enum CompletionSource
{
    LiveStats, // current game memory
    SaveFile, // parsed from a save game on disk
}

// Which completion source the user wants the app to use.
public enum CompletionSourcePreference
{
    Auto,
    LiveStats, // only use current game memory; ignore save files
    SaveFile, // only use save files; ignore live game memory entirely
}

// A running instance of one GTA game process.
public interface IGameSession : IDisposable
{
    GameId Game { get; }
    int ProcessId { get; }
    bool HasExited { get; }
    int? ExitCode { get; }

    // One read of the game's memory.
    GameSnapshot Poll();
}

public interface IGameIntegration
{
    GameId Id { get; }
    string DisplayName { get; } // "Grand Theft Auto: San Andreas"
    string ShortName { get; } // "San Andreas"
    IReadOnlyList<string> ProcessNames { get; } // candidate main module names

    // Attaches to a running process of this game.
    IGameSession Attach(Process process, GameSettings settings);
}
