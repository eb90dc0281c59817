/*
 * Describes GTA III: one recognised build, 1.1, with its table of global variables, and a shared
 * static spec that pairs it with structure offsets, builds marked unsupported, the zone file,
 * region zone names and extra mission titles. Attach wraps the given process in a new
 * ClassicSession over that spec on each call and ignores the settings argument, so it never
 * returns null here.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Memory;
using GtaTrilogyRpc.Games.Common;

namespace GtaTrilogyRpc.Games.Gta3;

public sealed class Gta3Integration : IGameIntegration
{
	public static readonly ClassicVersion V11 = new()
	{
		Name = "1.1",
		Signature = new("1.1", 0x005C2130, 0x53E58955),
		GameState = new("gGameState", 0x008F58EC, 0x00582D9F),
		MenuActive = new("FrontEndMenuManager.m_bMenuActive", 0x008F5B9D, 0x0044F518),
		CutsceneRunning = new("CCutsceneMgr::ms_running", 0x0095CEAD, 0x00404EBF),
		Players = new("CWorld::Players", 0x009414A8, 0x0040488C),
		ScriptSpace = new("CTheScripts::ScriptSpace", 0x0074B248, 0x00438878),
		ScriptSpaceMainSize = 0x20000,
		OnAMissionFlag = new("CTheScripts::OnAMissionFlag", 0x008F1C18, 0x004388A5),
		ActiveScripts = new("CTheScripts::pActiveScripts", 0x008E2CA8, 0x0043880E),
		ProgressMade = new("CStats::ProgressMade", 0x008F63DC, 0x00482935),
		TotalProgress = new("CStats::TotalProgressInGame", 0x00885ADC, 0x0048291E),
		ProgressIsFloat = false,
		NastyGame = new("CGame::nastyGame", 0x005F4CC4, 0x00482915),
	};

	/// <summary>
	/// Only the three required offsets are set, so the rest take the ClassicOffsets defaults, such
	/// as 0x5C for the model index and 0 for ScriptNext. The unsupported builds carry the same
	/// signature value as V11 and differ only in address.
	/// </summary>
	private static readonly ClassicGameSpec Spec = new()
	{
		Game = GameId.Gta3,
		Offsets = new()
		{
			PlayerState = 0xD8,
			PedVehicle = 0x310,
			PedInVehicle = 0x314,
		},
		Versions = [V11],
		UnsupportedBuilds =
		[
			new("1.0", 0x005C1E70, 0x53E58955),
			new("Steam", 0x005C6FD0, 0x53E58955),
		],
		ZoneFile = Path.Combine("data", "gta3.zon"),
		RegionZones = ["IND_ZON", "COM_ZON", "SUB_ZON", "SUB_ZO2", "SUB_ZO3"],
		SupplementalMissionTitles = new Dictionary<string, string>
		{
			["TAXI"] = "Taxi Driver",
			["AMBULAN"] = "Paramedic",
			["FIRETRU"] = "Firefighter",
			["COPCAR"] = "Vigilante",
		},
	};

	public GameId Id => GameId.Gta3;

	public string DisplayName => "Grand Theft Auto III";

	public string ShortName => "GTA III";

	public IReadOnlyList<string> ProcessNames { get; } = ["gta3"];

	public IGameSession? Attach(Process process, GameSettings settings)
	{
		return new ClassicSession(Spec, process);
	}
}
