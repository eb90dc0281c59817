namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// One titled span of a mission script: the byte range from <see cref="Start"/> to
/// <see cref="End"/>, the raw GXT key and its display title.
/// </summary>
public sealed record ClassicTitleSection(int Start, int End, string Key, string Title);

/// <summary>One mission: its script location and, where found, its display title.</summary>
public sealed record ClassicMissionEntry(
    int Index, string ThreadName, int Length,
    string? TitleKey, string? Title,
    IReadOnlyList<ClassicTitleSection> Sections);
