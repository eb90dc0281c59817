/*
 * Record of one mission's index, thread name, title key and optional title.
 */
namespace GtaTrilogyRpc.Games.SanAndreas.Data;

public sealed record SaMissionEntry(int Index, string ThreadName, string TitleKey, string? Title);
