using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Games.Common;

/// <summary>
/// Everything that differs between GTA III and Vice City: the layout of their globals
/// file, the offsets inside <c>CPlayerInfo</c>/<c>CRunningScript</c>, and the known
/// executable builds. The detection logic itself lives in <see cref="ClassicSession"/>.
/// </summary>
public sealed record ClassicGameSpec
{
    public required GameId Game { get; init; }
    public required ClassicOffsets Offsets { get; init; }

    /// <summary>Known supported builds, most recent first.</summary>
    public required IReadOnlyList<ClassicVersion> Versions { get; init; }

    /// <summary>Known builds we could attach to but cannot read meaningfully.</summary>
    public IReadOnlyList<VersionSignature> UnsupportedBuilds { get; init; } = [];

    /// <summary>Zone-info file inside the game's data directory.</summary>
    public required string ZoneFile { get; init; }

    /// <summary>Zones that act as regions for the display.</summary>
    public IReadOnlyCollection<string> RegionZones { get; init; } = [];

    /// <summary>Region to show when no district matches.</summary>
    public string? FallbackRegionKey { get; init; }

    /// <summary>Mission names keyed by mission script thread key.</summary>
    public IReadOnlyDictionary<string, string> SupplementalMissionTitles { get; init; } =
        new Dictionary<string, string>();
}
