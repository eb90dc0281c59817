namespace GtaTrilogyRpc.Core.Games;

// One read of a game's state, as the presence mapping turns it into text.
public sealed record GameSnapshot
{
    public GameId Game { get; init; }
    public GameMode Mode { get; init; }
    public PlayerActivity Activity { get; init; }
    public string? MissionTitle { get; init; }
    public string? Region { get; init; }
    public string? District { get; init; }
    public bool Indoors { get; init; }
    public string? Vehicle { get; init; }
    public CompletionInfo? Completion { get; init; }
    public DateTimeOffset? SessionStart { get; init; }

    // The detected build's name, or the unsupported build's name when it is known.
    public string? VersionLabel { get; init; }

    // False once detection gave up: only basic presence is shown then.
    public bool VersionSupported { get; init; } = true;
}

// The game's completion percentage and where it came from; SavePath is null for live memory.
public sealed record CompletionInfo(double Percent, CompletionSource Source, string? SavePath);

// Per-game settings handed to an integration when it attaches.
public sealed class GameSettings
{
    public string? UserFilesDirectory { get; init; }
    public CompletionSourcePreference CompletionSource { get; init; }
}
