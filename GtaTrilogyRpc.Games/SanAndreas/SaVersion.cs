/*
 * Immutable record holding, for one game executable, a display name, the preferred load base, a
 * verification flag and the GlobalVariable of each game global the reader uses; every global must
 * be set at initialisation.
 */
using GtaTrilogyRpc.Core.Memory;

namespace GtaTrilogyRpc.Games.SanAndreas;

/// <summary>
/// One game executable's addresses of the well known globals read by the game reader.
/// </summary>
public sealed record SaVersion
{
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to 0x400000 when an initialiser leaves it unset.
    /// </summary>
    public uint PreferredBase { get; init; } = 0x400000;
    public bool VerifiedByProject { get; init; }
    public required GlobalVariable GameState { get; init; }
    public required GlobalVariable MenuActive { get; init; }
    public required GlobalVariable LoadingScreenActive { get; init; }
    public required GlobalVariable CutsceneRunning { get; init; }
    public required GlobalVariable Players { get; init; }
    public required GlobalVariable ScriptSpace { get; init; }
    public required GlobalVariable OnAMissionFlag { get; init; }
    public required GlobalVariable ActiveScripts { get; init; }
    public required GlobalVariable StatsFloat { get; init; }
}
