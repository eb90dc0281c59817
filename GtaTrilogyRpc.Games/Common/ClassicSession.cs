/*
 * Attaches to a running GTA III or Vice City process and turns its memory into GameSnapshot
 * values. The constructor opens the process memory and tries to identify the build by signature
 * words. Poll keeps retrying identification until a supported build matches, a known unsupported
 * build is recognised, or the detection window runs out. Once a version is known, ReadState reads
 * the game state and then the mission, location, vehicle and completion, each through the
 * AddressResolver and the offsets from the spec. Zone, vehicle and mission data come from the
 * install folder and are loaded lazily. Fields such as _lastOutdoorRegion, _lastMissionKey and
 * _lastMode carry state from one poll to the next.
 */
using System.Diagnostics;
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Memory;
using GtaTrilogyRpc.Games.Common.Data;

namespace GtaTrilogyRpc.Games.Common;

/// <summary>
/// Reads GTA III / Vice City runtime state. Every value here comes from reading the
/// live process.
/// </summary>
internal sealed class ClassicSession : GameSessionBase
{
    private readonly ClassicGameSpec _spec;
    private readonly ProcessMemory _memory;
    /// <summary>
    /// Evaluated only the first time ReadState reaches an in-game player. Lazy caches a null result
    /// as well, so a missing install folder is not retried.
    /// </summary>
    private readonly Lazy<ClassicGameData?> _data;

    /// <summary>
    /// _version and _addresses are assigned together in TryDetect. Poll treats either one being
    /// null as not yet identified.
    /// </summary>
    private ClassicVersion? _version;
    private AddressResolver? _addresses;
    /// <summary>
    /// Set only when a known unsupported build matches. It also serves as the version label in
    /// snapshots taken before identification.
    /// </summary>
    private string? _unsupportedLabel;
    /// <summary>
    /// Once true, Poll stops calling TryDetect. It is set either by a matching unsupported build or
    /// by the detection window expiring.
    /// </summary>
    private bool _gaveUpDetecting;

    // Last known outdoor region, shown while the player is inside an interior.
    private string? _lastOutdoorRegion;

    // For logging: the mission script and the mode are logged once per change.
    private string? _lastMissionKey;
    /// <summary>
    /// Nullable so that the first real snapshot always logs its mode change.
    /// </summary>
    private GameMode? _lastMode;

    // Rockstar's main-module base for III, VC and SA alike.
    private const uint DefaultImageBase = 0x00400000;

    /// <summary>
    /// Captured at construction; Poll measures DetectionWindow from this moment.
    /// </summary>
    private readonly DateTime _attachedAt = DateTime.UtcNow;

    // How long a streamed game gets to finish loading before we give up identifying it.
    private static readonly TimeSpan DetectionWindow = TimeSpan.FromSeconds(90);

    public ClassicSession(ClassicGameSpec spec, Process process)
        : base(spec.Game, process)
    {
        _spec = spec;
        // The memory handle is owned by this session and released in Dispose.
        _memory = ProcessMemory.Open(process.Id);
        _data = new Lazy<ClassicGameData?>(LoadData);
        // An early attempt; if the main module is not readable yet, Poll tries again.
        TryDetect();
    }

    private ClassicGameData? LoadData()
    {
        // The install folder is taken as the directory of the main module's file path.
        var installDir = _memory.MainModulePath is null ? null : Path.GetDirectoryName(_memory.MainModulePath);

        if (installDir is null)
        {
            Log.Warn($"{Game} install folder unknown; location, vehicle and mission names unavailable");
            return null;
        }

        return ClassicGameData.Load(installDir, _spec);
    }

    private void TryDetect()
    {
        // With no readable main module there is no verdict at all, so neither _version nor
        // _gaveUpDetecting changes and the next Poll retries.
        if (!_memory.RefreshMainModule())
        {
            return;
        }

        // The timestamp is used only in log messages. The return value is ignored, so the logged
        // value may be a default.
        _memory.TryReadPeHeader(out var timestamp, out _);

        // The PE timestamp alone does not prove that the globals sit where a version's
        // table expects them, so the signature word at preferred_base + rva decides;
        // a relocated image only shifts the rva.
        _version = _spec.Versions.FirstOrDefault(
            v => Matches(v.Signature, v.PreferredBase));

        if (_version is not null)
        {
            // Supported versions are tried in list order and the first matching signature wins;
            // the resolver works from that version's preferred base.
            _addresses = new AddressResolver(_memory, _version.PreferredBase);
            Log.Info($"{Game} version: {_version.Name} (PE timestamp 0x{timestamp:X8}" +
                (_memory.MainModuleBase != _version.PreferredBase
                    ? $", relocated to 0x{_memory.MainModuleBase:X})"
                    : ")"));

            // Each global is resolved right after detection. CurrArea is included only when the
            // version defines it.
            foreach (var variable in AllVariables(_version))
            {
                _addresses.Resolve(variable);
            }

            return;
        }

        // Unsupported signatures are rebased from DefaultImageBase, since they carry no base of
        // their own here.
        var unsupported = _spec.UnsupportedBuilds.FirstOrDefault(s => Matches(s, DefaultImageBase));

        // The null check keeps the warning to a single log entry per session.
        if (unsupported is not null && _unsupportedLabel is null)
        {
            _unsupportedLabel = unsupported.Name;
            _gaveUpDetecting = true;
            Log.Warn($"{Game} version {unsupported.Name} (PE timestamp 0x{timestamp:X8}) has no address table yet; showing basic presence only.");
        }
    }

    /// <summary>
    /// Moves the signature address from the preferred base onto the actual module base and compares
    /// the word found there. For example, address 0x5F0000 with preferred base 0x400000 and module
    /// base 0x410000 is read at 0x600000. A failed read counts as no match.
    /// </summary>
    private bool Matches(VersionSignature s, uint preferredBase)
        => _memory.TryReadUInt32(
               _memory.MainModuleBase + (s.Address - preferredBase),
               out var value) &&
           value == s.Value;

    private static IEnumerable<GlobalVariable> AllVariables(ClassicVersion v)
    {
        yield return v.GameState;
        yield return v.MenuActive;
        yield return v.CutsceneRunning;
        yield return v.Players;
        yield return v.ScriptSpace;
        yield return v.OnAMissionFlag;
        yield return v.ActiveScripts;
        yield return v.ProgressMade;
        yield return v.TotalProgress;
        yield return v.NastyGame;

        if (v.CurrArea is not null)
        {
            yield return v.CurrArea;
        }
    }

    /// <summary>
    /// The snapshot stays minimal until a version is known; after that, every poll reads the live
    /// state.
    /// </summary>
    public override GameSnapshot Poll()
    {
        if (_version is null && !_gaveUpDetecting)
        {
            // The main module may not be readable right after the process appears,
            // so we retry until we have a verdict.
            TryDetect();

            // Gives up only after 90 seconds without a verdict, and logs the module file name for
            // the record.
            if (_version is null && !_gaveUpDetecting && DateTime.UtcNow - _attachedAt > DetectionWindow)
            {
                _gaveUpDetecting = true;
                _memory.TryReadPeHeader(out var timestamp, out _);
                Log.Warn($"Unsupported {Game} executable ({Path.GetFileName(_memory.MainModulePath)}, PE timestamp 0x{timestamp:X8}). Showing basic presence only.");
            }
        }

        if (_version is null || _addresses is null)
        {
            // While detection is still pending this reports StartingUp with VersionSupported true.
            // After giving up it reports Unknown with VersionSupported false.
            return new GameSnapshot
            {
                Game = Game,
                Mode = _gaveUpDetecting ? GameMode.Unknown : GameMode.StartingUp,
                SessionStart = SessionStart,
                VersionLabel = _unsupportedLabel,
                VersionSupported = !_gaveUpDetecting
            };
        }

        var snapshot = ReadState(_version, _addresses);

        // The mode is logged only when it differs from the previous poll.
        if (snapshot.Mode != _lastMode)
        {
            Log.Debug($"{Game} mode: {_lastMode} -> {snapshot.Mode}");
            _lastMode = snapshot.Mode;
        }

        return snapshot;
    }

    /// <summary>
    /// Maps the game-state value as follows: below 7 is StartingUp, 7 is MainMenu, 8 is Loading,
    /// and only 9 continues to the full read. Any other value, or a failed read, leaves Mode at
    /// Unknown.
    /// </summary>
    private GameSnapshot ReadState(ClassicVersion v, AddressResolver a)
    {
        var snapshot = new GameSnapshot
        {
            Game = Game,
            Mode = GameMode.Unknown,
            SessionStart = SessionStart,
            VersionLabel = v.Name
        };

        if (!ReadInt(a, v.GameState, out var state))
        {
            return snapshot;
        }

        if (state < 7)
        {
            return snapshot with { Mode = GameMode.StartingUp };
        }

        if (state == 7)
        {
            return snapshot with { Mode = GameMode.MainMenu };
        }

        if (state == 8)
        {
            return snapshot with { Mode = GameMode.Loading };
        }

        if (state != 9)
        {
            return snapshot;
        }

        // Resolve the player-info pointer once; every read below is relative to the same
        // pointer.
        var player = a.Resolve(v.Players);
        // ped stays 0 if the player-info pointer does not resolve or the read fails. That leads
        // into the menu-or-loading branch below.
        uint ped = 0;

        if (player is not null)
        {
            _memory.TryReadUInt32((ulong)player, out ped);
        }

        // m_pPed is NULL while the player does not exist yet, e.g. on load screens.
        if (ped == 0)
        {
            return snapshot with
            {
                Mode = ReadBool(a, v.MenuActive) ? GameMode.MainMenu : GameMode.Loading
            };
        }

        byte playerState = 0;
        if (player is not null)
        {
            // The player state is a single byte at a spec offset inside the player info; it stays
            // 0 if the read fails.
            _memory.TryReadByte((ulong)player + _spec.Offsets.PlayerState, out playerState);
        }

        // Order matters here. An active menu reports Paused even when the player is wasted (1) or
        // busted (2), and those two in turn take precedence over a running cutscene.
        var mode =
            ReadBool(a, v.MenuActive) ? GameMode.Paused :
            playerState == 1 ? GameMode.Wasted :
            playerState == 2 ? GameMode.Busted :
            ReadBool(a, v.CutsceneRunning) ? GameMode.Cutscene :
            GameMode.Playing;

        // The first access here triggers LoadData. Each reader below tolerates null data or a
        // missing part of it.
        var data = _data.Value;
        var (activity, title) = ReadMission(v, a, data);
        var (region, district, indoors) = ReadLocation(v, a, ped, data);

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
    /// Inside an interior, this returns the remembered region, which is null until some outdoor
    /// position has been located. Versions without CurrArea always use the coordinates.
    /// </summary>
    private (string? Region, string? District, bool Indoors) ReadLocation(
        ClassicVersion version, AddressResolver a, uint ped, ClassicGameData? data)
    {
        // Interiors carry their own nonzero CurrArea. Still inside: keep the last
        // outdoor region.
        if (version.CurrArea is { } currAreaVar && ReadInt(a, currAreaVar, out var currArea) && currArea != 0)
        {
            return (_lastOutdoorRegion, null, true);
        }

        if (data?.Zones is null)
        {
            return (null, null, false);
        }

        // x, y and z are three consecutive floats, 4 bytes apart, starting at the ped's position
        // offset.
        var posAddr = (ulong)(ped + _spec.Offsets.EntityPosition);

        if (!_memory.TryReadFloat(posAddr, out var x) ||
            !_memory.TryReadFloat(posAddr + 4, out var y) ||
            !_memory.TryReadFloat(posAddr + 8, out var z))
        {
            return (null, null, false);
        }

        // Uninitialised memory: coordinates are not finite or huge.
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            Math.Abs(x) > 20000f || Math.Abs(y) > 20000f)
        {
            // Only x and y are range-checked; z merely has to be finite.
            return (null, null, false);
        }

        var location = data.Zones.Locate(x, y, z);

        // A position that falls in no region keeps the previously remembered region for later
        // interiors.
        if (location.Region is not null)
        {
            _lastOutdoorRegion = location.Region;
        }

        return (location.Region, location.District, false);
    }

    /// <summary>
    /// Follows a chain of reads: an in-vehicle byte that must be nonzero, then a non-null vehicle
    /// pointer, then that vehicle's 16-bit model index, which is looked up in the vehicle data. Any
    /// failed step yields null.
    /// </summary>
    private string? ReadVehicle(uint ped, ClassicGameData? data)
    {
        var offsets = _spec.Offsets;

        if (data?.Vehicles is null)
        {
            return null;
        }

        if (!_memory.TryReadByte(ped + offsets.PedInVehicle, out var inVehicle) || inVehicle == 0)
        {
            return null;
        }

        if (!_memory.TryReadUInt32(ped + offsets.PedVehicle, out var vehicle) || vehicle == 0)
        {
            return null;
        }

        if (!_memory.TryReadInt16(vehicle + offsets.EntityModelIndex, out var modelIndex))
        {
            return null;
        }

        return data.Vehicles.Get(modelIndex);
    }

    /// <summary>
    /// Reads the game's on-a-mission flag and, while it is set, names the running
    /// mission script.
    /// </summary>
    private (PlayerActivity Activity, string? MissionTitle) ReadMission(
        ClassicVersion version, AddressResolver a, ClassicGameData? data)
    {
        var scriptSpace = a.Resolve(version.ScriptSpace);

        if (scriptSpace is null ||
            !ReadInt(a, version.OnAMissionFlag, out var onMissionFlag))
        {
            return (PlayerActivity.Unknown, null);
        }

        // The flag's offset must be positive, lie inside the main script, and be 4-byte aligned.
        // For example, 0x1236 is rejected because 0x1236 & 3 is 2.
        if (onMissionFlag <= 0 || onMissionFlag >= version.ScriptSpaceMainSize || (onMissionFlag & 3) != 0)
        {
            return (PlayerActivity.Unknown, null);
        }

        // OnAMissionFlag holds the offset of the flag variable inside script space.
        if (!_memory.TryReadInt32(scriptSpace.Value + (uint)onMissionFlag, out var onMission))
        {
            return (PlayerActivity.Unknown, null);
        }

        if (onMission == 0)
        {
            // Clearing the key means that re-entering the same mission logs it again.
            _lastMissionKey = null;
            return (PlayerActivity.FreeRoam, null);
        }

        var (scriptName, position) = FindMissionScript(version, a);
        var title = scriptName is null ? null : data?.Missions?.TitleForThread(scriptName, position);
        // A null name or title concatenates as an empty string, so the key is just "|" when
        // neither is known. The log line fires only when this key changes.
        var key = scriptName + "|" + title;

        if (key != _lastMissionKey)
        {
            Log.Info(scriptName is null
                ? $"{Game}: on a mission (no mission script found)"
                : $"{Game} mission script running: {scriptName} (position {position?.ToString() ?? "unknown"}) → {title ?? "no title"}");

            _lastMissionKey = key;
        }

        // Mission is reported even when no script or title was found.
        return (PlayerActivity.Mission, title);
    }

    /// <summary>
    /// Walks the active script list and returns the first mission script together with
    /// its position in mission script space.
    /// </summary>
    private (string? ScriptName, int? Position) FindMissionScript(ClassicVersion version, AddressResolver a)
    {
        var offsets = _spec.Offsets;

        if (a.Resolve(version.ActiveScripts) is not { } activeScripts ||
            !_memory.TryReadUInt32(activeScripts, out var head))
        {
            return (null, null);
        }

        // Stops at a null next pointer, a failed read, or after 128 nodes.
        for (var i = 0; i < MaxScriptsToWalk && head != 0; i++)
        {
            if (_memory.TryReadByte(head + offsets.ScriptIsMission, out var isMission) && isMission != 0)
            {
                // The name is read as 8 ASCII bytes. A blank name does not end the walk; the next
                // node is tried.
                var name = _memory.TryReadAscii(head + offsets.ScriptName, 8);

                if (!string.IsNullOrWhiteSpace(name))
                {
                    return (name, ReadMissionOffset(head, version.ScriptSpaceMainSize));
                }
            }

            if (!_memory.TryReadUInt32(head + offsets.ScriptNext, out head))
            {
                break;
            }
        }

        return (null, null);
    }

    // Guards against a corrupt linked list.
    private const int MaxScriptsToWalk = 128;

    /// <summary>
    /// The script's instruction pointer, or the outermost return address when it is
    /// inside a subroutine, as an offset into mission script space.
    /// </summary>
    private int? ReadMissionOffset(uint script, int mainSize)
    {
        var offsets = _spec.Offsets;

        if (!_memory.TryReadUInt32(script + offsets.ScriptIp, out var ip)
            || !_memory.TryReadInt16(script + offsets.ScriptStackPointer, out var stackPointer))
        {
            return null;
        }

        // When the stack pointer is between 1 and the stack depth, the first stack slot replaces
        // the instruction pointer.
        var position = ip;
        if (stackPointer > 0 && stackPointer <= offsets.ScriptStackDepth
            && _memory.TryReadUInt32(script + offsets.ScriptStack, out var pushed))
        {
            position = pushed;
        }

        // For example, with a main size of 0x20000, position 0x21000 gives 0x1000. A position
        // below 0x20000, or one 0x100000 or more past it, gives null.
        return MissionOffset(position, mainSize);
    }

    /// <summary>Offset past the main script, if it lies within the mission space.</summary>
    internal static int? MissionOffset(uint scriptSpaceOffset, int mainSize)
        => scriptSpaceOffset >= (uint)mainSize && scriptSpaceOffset - (uint)mainSize < 0x100000u
            ? (int)(scriptSpaceOffset - (uint)mainSize)
            : null;

    private CompletionInfo? ReadCompletion(ClassicVersion version, AddressResolver a)
    {
        if (a.Resolve(version.ProgressMade) is not { } made ||
            a.Resolve(version.TotalProgress) is not { } total ||
            a.Resolve(version.NastyGame) is not { } nastyGame ||
            !_memory.TryReadByte(nastyGame, out var isNasty))
        {
            return null;
        }

        double progressMade, totalProgress;
        // Each version declares whether its progress counters are floats or 32-bit ints; both are
        // widened to double.
        if (version.ProgressIsFloat)
        {
            if (!_memory.TryReadFloat(made, out var m) || !_memory.TryReadFloat(total, out var t))
            {
                return null;
            }

            progressMade = m;
            totalProgress = t;
        }
        else
        {
            if (!_memory.TryReadInt32(made, out var m) || !_memory.TryReadInt32(total, out var t))
            {
                return null;
            }

            progressMade = m;
            totalProgress = t;
        }

        // Any nonzero nasty-game byte counts as set.
        return Completion(progressMade, totalProgress, isNasty is not 0);
    }

    /// <summary>
    /// Completion percentage from the progress counters; without the nasty-game setting
    /// one point of the total is not reachable.
    /// </summary>
    internal static CompletionInfo? Completion(double made, double total, bool nastyGame)
    {
        // For example, made 153 with total 155 and no nasty setting gives a denominator of 154, so
        // 99.35%. A made value up to 1% over the denominator (155 here) is capped at 100, while
        // 156 exceeds 155.54 and is rejected.
        var denominator = nastyGame ? total : total - 1;

        if (!double.IsFinite(made) || !double.IsFinite(denominator) || denominator <= 0
            || made < 0 || made > denominator * 1.01)
        {
            return null;
        }

        return new CompletionInfo(
            Math.Min(100, made * 100 / denominator),
            CompletionSource.LiveStats,
            null);
    }

    private bool ReadInt(AddressResolver a, GlobalVariable v, out int value)
    {
        // Zeroed first so that the out value is defined even when the variable does not resolve.
        value = 0;
        return a.Resolve(v) is { } address && _memory.TryReadInt32(address, out value);
    }

    /// <summary>
    /// An unresolved address or a failed read counts as false.
    /// </summary>
    private bool ReadBool(AddressResolver a, GlobalVariable v)
        => a.Resolve(v) is { } address &&
           _memory.TryReadByte(address, out var value) &&
           value != 0;

    public override void Dispose()
    {
        // Releases the process memory handle opened in the constructor before the base class is
        // disposed.
        _memory.Dispose();
        base.Dispose();
    }
}
