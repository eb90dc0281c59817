/*
 * Reads San Andreas state out of a running process and turns each poll into a GameSnapshot. The
 * constructor opens the process memory and tries to detect the executable's version. Until that
 * works, each Poll retries detection and reports StartingUp; if 90 seconds pass with no match, it
 * gives up and reports Unknown with VersionSupported false. Once a version is known, ReadState
 * works through game state, player ped, mission, location, vehicle and completion, using the
 * version's global addresses as mapped by an AddressResolver. Names come from game data loaded
 * lazily from the install folder, and two fields carry memory between polls: the last outdoor
 * region and the last logged mission.
 */
using System.Diagnostics;
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Memory;
using GtaTrilogyRpc.Games.SanAndreas.Data;

namespace GtaTrilogyRpc.Games.SanAndreas;

/// <summary>
/// Reads San Andreas runtime state from the live process; the completion can come from a save
/// file instead, as the game settings ask.
/// </summary>
internal sealed class SaSession : GameSessionBase
{
    /// <summary>
    /// Opened for the process in the constructor and closed in Dispose.
    /// </summary>
    private readonly ProcessMemory _memory;
    private readonly GameSettings _settings;
    /// <summary>
    /// Loaded on first use, which happens only in ReadState once the player is in game, not at
    /// attach.
    /// </summary>
    private readonly Lazy<SaGameData?> _data;

    /// <summary>
    /// Both are set together by a successful TryDetect and never cleared; while either is null,
    /// Poll returns only a basic snapshot.
    /// </summary>
    private SaVersion? _version;
    private AddressResolver? _addresses;
    /// <summary>
    /// Set once the detection window has run out; it stops further TryDetect calls and makes
    /// snapshots report Unknown.
    /// </summary>
    private bool _gaveUpDetecting;

    // Last known outdoor region, shown while the player is inside an interior.
    private string? _lastOutdoorRegion;

    // For logging: the mission script is logged once per change.
    private string? _lastMissionKey;

    /// <summary>
    /// Start of the detection window, taken when the session is constructed.
    /// </summary>
    private readonly DateTime _attachedAt = DateTime.UtcNow;

    // The same window a GTA III / Vice City session gets to finish loading.
    private static readonly TimeSpan DetectionWindow = TimeSpan.FromSeconds(90);

    // Size in bytes of the main script block at the start of ScriptSpace.
    private const int MainScriptSpaceSize = 200_000;

    // Guards against a corrupt linked list.
    private const int MaxScriptsToWalk = 128;

    public SaSession(Process process, GameSettings settings)
        : base(GameId.SanAndreas, process)
    {
        _settings = settings;
        _memory = ProcessMemory.Open(process.Id);
        _data = new Lazy<SaGameData?>(LoadData);
        // A first attempt right away; a process that is still loading is retried from Poll.
        TryDetect();
    }

    private SaGameData? LoadData()
    {
        // With no known main module path there is no install folder, and so no names from data
        // files.
        var installDir = _memory.MainModulePath is null ? null : Path.GetDirectoryName(_memory.MainModulePath);

        if (installDir is null)
        {
            Log.Warn("San Andreas install folder unknown; location, vehicle and mission names unavailable");
            return null;
        }

        return SaGameData.Load(installDir);
    }

    private void TryDetect()
    {
        // A failed module refresh or an unrecognised build leaves _version null, so the next Poll
        // tries again.
        if (!_memory.RefreshMainModule() || SaVersions.Detect(_memory) is not { } version)
        {
            return;
        }

        _version = version;
        // Addresses are given for the version's preferred base. The resolver maps them onto the
        // actual module base, which the log line shows when the two differ.
        _addresses = new AddressResolver(_memory, version.PreferredBase);
        Log.Info($"San Andreas version: {version.Name}" +
            (_memory.MainModuleBase != version.PreferredBase ? $" (relocated to 0x{_memory.MainModuleBase:X})" : ""));

        foreach (var variable in new[] { version.GameState, version.MenuActive, version.LoadingScreenActive,
                     version.CutsceneRunning, version.Players, version.ScriptSpace, version.OnAMissionFlag,
                     version.ActiveScripts, version.StatsFloat })
        {
            _addresses.Resolve(variable);
        }
    }

    public override GameSnapshot Poll()
    {
        if (_version is null && !_gaveUpDetecting)
        {
            TryDetect();

            // The window counts from construction. With an unknown build, polls keep retrying and
            // report StartingUp until 90 seconds after attach; then the warning is logged once.
            if (_version is null && DateTime.UtcNow - _attachedAt > DetectionWindow)
            {
                _gaveUpDetecting = true;
                Log.Warn($"Unsupported San Andreas executable {SaVersions.DescribeUnknown(_memory)}. Showing basic presence only.");
            }
        }

        // Not yet detected gives StartingUp; after giving up it gives Unknown with
        // VersionSupported false, so only basic presence is shown.
        if (_version is null || _addresses is null)
        {
            return new GameSnapshot
            {
                Game = Game,
                Mode = _gaveUpDetecting ? GameMode.Unknown : GameMode.StartingUp,
                SessionStart = SessionStart,
                VersionSupported = !_gaveUpDetecting
            };
        }

        return ReadState(_version, _addresses);
    }

    private GameSnapshot ReadState(SaVersion v, AddressResolver a)
    {
        // Every early return below starts from this snapshot, so it carries the game, start time
        // and version name even when nothing else could be read.
        var snapshot = new GameSnapshot
        {
            Game = Game,
            Mode = GameMode.Unknown,
            SessionStart = SessionStart,
            VersionLabel = v.Name
        };

        // Game state values: below 7 starting, 7 menu, 8 loading, 9 in game.
        if (!ReadInt(a, v.GameState, out var state) || state > 9)
        {
            // A failed read or a value above 9 leaves Mode as Unknown.
            return snapshot;
        }

        // Worked cases: state 3 gives StartingUp, 7 gives MainMenu, and 8 gives Loading. State 9
        // with the loading-screen flag set also gives Loading, since it is neither below 7 nor
        // equal to 7.
        if (state < 9 || ReadBool(a, v.LoadingScreenActive))
        {
            return snapshot with
            {
                Mode = state < 7 ? GameMode.StartingUp : state == 7 ? GameMode.MainMenu : GameMode.Loading
            };
        }

        // If Players does not resolve or a read fails, ped and playerState both stay 0, so the
        // check below treats it as no player ped.
        uint ped = 0;
        byte playerState = 0;
        if (a.Resolve(v.Players) is { } player)
        {
            _memory.TryReadUInt32(player + SaOffsets.PlayerInfoPed, out ped);
            _memory.TryReadByte(player + SaOffsets.PlayerInfoState, out playerState);
        }

        // No player ped: the front end when the menu is up, otherwise a load screen.
        if (ped == 0)
        {
            return snapshot with
            {
                Mode = ReadBool(a, v.MenuActive) ? GameMode.MainMenu : GameMode.Loading
            };
        }

        // The order sets priority: an open menu shows Paused even when the player is wasted,
        // busted or in a cutscene. Player state 1 is Wasted and 2 is Busted; any other value falls
        // through to the cutscene flag and then to Playing.
        var mode =
            ReadBool(a, v.MenuActive) ? GameMode.Paused :
            playerState == 1 ? GameMode.Wasted :
            playerState == 2 ? GameMode.Busted :
            ReadBool(a, v.CutsceneRunning) ? GameMode.Cutscene :
            GameMode.Playing;

        // Forces the lazy data load. A null result leaves the mission, location and vehicle names
        // null, while mode and completion still work.
        var data = _data.Value;
        var (activity, title) = ReadMission(v, a, data);
        var (region, district, indoors) = ReadLocation(ped, data);

        return snapshot with
        {
            Mode = mode,
            Activity = activity,
            MissionTitle = title,
            Region = region,
            District = district,
            Indoors = indoors,
            Vehicle = ReadVehicle(ped, data),
            Completion = ReadCompletion(v, a)
        };
    }

    /// <summary>
    /// Returns the region and district names for the ped's position and whether it is indoors; a
    /// failed read of the area code counts as outdoors.
    /// </summary>
    private (string? Region, string? District, bool Indoors) ReadLocation(uint ped, SaGameData? data)
    {
        // Interiors carry a nonzero area code; inside, the last outdoor region is kept.
        if (_memory.TryReadByte(ped + SaOffsets.EntityAreaCode, out var area) && area != 0)
        {
            // Only the region is kept, not the district, and the region is null if no outdoor
            // region has been found this session.
            return (_lastOutdoorRegion, null, true);
        }

        // The position sits in the ped's matrix when it has one, else in its placement.
        if (data?.Zones is null || !_memory.TryReadUInt32(ped + SaOffsets.EntityMatrix, out var matrix))
        {
            return (null, null, false);
        }

        // The matrix pointer is 32-bit and is widened to ulong before the offset is added.
        var posAddr = matrix != 0 ? (ulong)matrix + SaOffsets.MatrixPos : (ulong)ped + SaOffsets.EntityPlacementPos;

        // Coordinates that are NaN, infinite, or more than 20000 from zero on x or y are taken as
        // a bad read and give no location; z only has to be finite.
        if (!_memory.TryReadFloat(posAddr, out var x) ||
            !_memory.TryReadFloat(posAddr + 4, out var y) ||
            !_memory.TryReadFloat(posAddr + 8, out var z) ||
            !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            Math.Abs(x) > 20000f || Math.Abs(y) > 20000f)
        {
            return (null, null, false);
        }

        var location = data.Zones.Locate(x, y, z);

        // Only a found region updates the remembered one, so a position outside every zone keeps
        // the earlier region for later interiors.
        if (location?.Region is not null)
        {
            _lastOutdoorRegion = location.Region;
        }

        return (location?.Region, location?.District, false);
    }

    private string? ReadVehicle(uint ped, SaGameData? data)
    {
        // Any missing link gives null: no vehicle table, a failed read, the in-vehicle bit clear,
        // a zero vehicle pointer, or an unreadable model index.
        if (data?.Vehicles is null
            || !_memory.TryReadUInt32(ped + SaOffsets.PedFlags, out var flags)
            || (flags & SaOffsets.PedFlagInVehicle) == 0
            || !_memory.TryReadUInt32(ped + SaOffsets.PedVehicle, out var vehicle) || vehicle == 0
            || !_memory.TryReadInt16(vehicle + SaOffsets.EntityModelIndex, out var modelIndex))
        {
            return null;
        }

        return data.Vehicles.Get(modelIndex);
    }

    /// <summary>
    /// Reads the on-a-mission flag and, while it is set, names the first mission script in the
    /// active script list.
    /// </summary>
    private (PlayerActivity Activity, string? MissionTitle) ReadMission(SaVersion v, AddressResolver a, SaGameData? data)
    {
        // OnAMissionFlag holds the offset of the flag variable inside script space: nonzero,
        // 4-byte aligned and inside the main script.
        if (a.Resolve(v.ScriptSpace) is not { } scriptSpace
            || !ReadInt(a, v.OnAMissionFlag, out var flag)
            || flag <= 0 || flag >= MainScriptSpaceSize || (flag & 3) != 0
            || !_memory.TryReadInt32(scriptSpace + (uint)flag, out var onMission))
        {
            // This gives Unknown, not FreeRoam, when the flag cannot be trusted. For example, an
            // offset of 0x42 fails the alignment test, while 0x40 is read as the 32-bit value at
            // scriptSpace + 0x40.
            return (PlayerActivity.Unknown, null);
        }

        if (onMission == 0)
        {
            // Clearing the key means that re-entering the same mission logs it again.
            _lastMissionKey = null;
            return (PlayerActivity.FreeRoam, null);
        }

        var scriptName = FindMissionScript(v, a);
        // The title is null when no script is found, when the data or its mission table is
        // missing, or when TitleForThread gives none.
        var title = scriptName is null ? null : data?.Missions?.TitleForThread(scriptName);
        // A null name or title concatenates as empty, so no script and no title give the key "|";
        // the log line is written only when this key differs from the previous poll's.
        var key = scriptName + "|" + title;

        if (key != _lastMissionKey)
        {
            Log.Info(scriptName is null
                ? "San Andreas: on a mission (no mission script found)"
                : $"San Andreas mission script running: {scriptName} → {title ?? "no title"}");
            _lastMissionKey = key;
        }

        // Mission is returned even when the title is null.
        return (PlayerActivity.Mission, title);
    }

    /// <summary>
    /// Follows the active script list from its head pointer and returns the first script whose
    /// mission byte is nonzero and whose 8-byte ASCII name is not blank.
    /// </summary>
    private string? FindMissionScript(SaVersion v, AddressResolver a)
    {
        if (a.Resolve(v.ActiveScripts) is not { } activeScripts || !_memory.TryReadUInt32(activeScripts, out var script))
        {
            return null;
        }

        // At most 128 scripts are visited: a zero next pointer ends the list, and a cycle stops at
        // the cap.
        for (var i = 0; i < MaxScriptsToWalk && script != 0; i++)
        {
            if (_memory.TryReadByte(script + SaOffsets.ScriptIsMission, out var isMission) && isMission != 0
                && _memory.TryReadAscii(script + SaOffsets.ScriptName, 8) is { } name && !string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            // A failed read of the next pointer ends the walk with no name.
            if (!_memory.TryReadUInt32(script + SaOffsets.ScriptNext, out script))
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Any preference other than LiveStats or SaveFile tries live stats first and falls back to the
    /// most recent save when they give nothing.
    /// </summary>
    private CompletionInfo? ReadCompletion(SaVersion v, AddressResolver a) => _settings.CompletionSource switch
    {
        CompletionSourcePreference.LiveStats => ReadLiveCompletion(v, a),
        CompletionSourcePreference.SaveFile => ReadSaveCompletion(),
        _ => ReadLiveCompletion(v, a) ?? ReadSaveCompletion(),
    };

    /// <summary>The first two stat floats: progress made and total progress.</summary>
    private CompletionInfo? ReadLiveCompletion(SaVersion v, AddressResolver a)
    {
        if (a.Resolve(v.StatsFloat) is not { } stats
            || !_memory.TryReadFloat(stats, out var made)
            || !_memory.TryReadFloat(stats + 4, out var total)
            || !float.IsFinite(made) || !float.IsFinite(total) || total <= 0 || made < 0)
        {
            return null;
        }

        // Worked example: made 77 and total 154 give 50%; made above total is capped at 100. A
        // total of zero or less, a negative made, or a non-finite value returns null above.
        return new CompletionInfo(Math.Min(100d, made * 100d / total), CompletionSource.LiveStats, null);
    }

    private CompletionInfo? ReadSaveCompletion()
    {
        // A blank or missing setting uses the default user files directory.
        var directory = string.IsNullOrWhiteSpace(_settings.UserFilesDirectory)
            ? SaSaveFile.DefaultUserFilesDirectory
            : _settings.UserFilesDirectory;

        return SaSaveFile.FindMostRecent(directory) is { } save
            ? new CompletionInfo(save.CompletionPercent, CompletionSource.SaveFile, save.Path)
            : null;
    }

    private bool ReadInt(AddressResolver a, GlobalVariable v, out int value)
    {
        // value is 0 whenever the address does not resolve or the read fails, and the method then
        // returns false.
        value = 0;
        return a.Resolve(v) is { } address && _memory.TryReadInt32(address, out value);
    }

    /// <summary>
    /// False when the address does not resolve or the read fails, so an unreadable flag counts as
    /// off.
    /// </summary>
    private bool ReadBool(AddressResolver a, GlobalVariable v)
        => a.Resolve(v) is { } address &&
           _memory.TryReadByte(address, out var value) &&
           value != 0;

    public override void Dispose()
    {
        // The memory handle is closed before the base class is disposed.
        _memory.Dispose();
        base.Dispose();
    }
}
