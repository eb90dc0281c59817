/*
 * Immutable records describing one classic game build: a name, address and value signature,
 * per-game structure offsets, and a version's global variable table with its script space size and
 * progress format. They only hold data; callers fill them through object initializers, and leaving
 * out a required member there is a compile error.
 */
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Memory;

namespace GtaTrilogyRpc.Games.Common;

public sealed record VersionSignature(string Name, uint Address, uint Value);

public sealed record ClassicOffsets
{
	public required uint PlayerState { get; init; }

	public required uint PedVehicle { get; init; }

	public required uint PedInVehicle { get; init; }

	public uint EntityModelIndex { get; init; } = 0x5C;

	public uint EntityPosition { get; init; } = 0x34;

	/// <summary>
	/// Has no initializer, so it is 0 unless a game sets it, and the GTA III spec does not set it.
	/// </summary>
	public uint ScriptNext { get; init; }

	public uint ScriptName { get; init; } = 0x08;

	public uint ScriptIsMission { get; init; } = 0x85;

	public uint ScriptIp { get; init; } = 0x10;

	public uint ScriptStack { get; init; } = 0x14;

	public uint ScriptStackPointer { get; init; } = 0x2C;

	public int ScriptStackDepth { get; init; } = 6;
}

public sealed record ClassicVersion
{
	public required string Name { get; init; }

	public required VersionSignature Signature { get; init; }

	// 0x400000 for Win32 (32-bit)
	public uint PreferredBase { get; init; } = 0x400000;

	public required GlobalVariable GameState { get; init; }

	public required GlobalVariable MenuActive { get; init; }

	public required GlobalVariable CutsceneRunning { get; init; }

	public required GlobalVariable Players { get; init; }

	public required GlobalVariable ScriptSpace { get; init; }

	public required int ScriptSpaceMainSize { get; init; }

	public required GlobalVariable OnAMissionFlag { get; init; }

	public required GlobalVariable ActiveScripts { get; init; }

	public required GlobalVariable ProgressMade { get; init; }

	public required GlobalVariable TotalProgress { get; init; }

	public required bool ProgressIsFloat { get; init; }

	public required GlobalVariable NastyGame { get; init; }

	/// <summary>
	/// Optional; it stays null when a version leaves it unset, as GTA III 1.1 does.
	/// </summary>
	public GlobalVariable? CurrArea { get; init; }
}
