/*
 * Builds a list of San Andreas missions from the bytes of a compiled script, and maps thread names
 * to mission titles. Parse follows two jumps from the start of the file to the mission offset
 * table. It cuts the file into per-mission byte ranges between the sorted offsets, then searches
 * each range for the two label-carrying opcodes. The registered label is turned into a title
 * through the supplied text lookup. The constructor indexes those titles by thread name, and
 * TitleForThread consults that index before the built-in Supplemental table.
 */
using System.Buffers.Binary;
using System.Text;

namespace GtaTrilogyRpc.Games.SanAndreas.Data;

/// <summary>
/// San Andreas mission titles from main.scm.
///
/// Each entry of the script's mission table is scanned for its name-thread
/// opcode (03A4) and its mission-passed registration opcode (0318). Both
/// carry an 8-byte label; the registered label is the text key of the
/// mission's title.
/// </summary>
public sealed class SaMissionIndex
{
    private const ushort OpNameThread = 0x03A4;
    private const ushort OpRegisterMissionPassed = 0x0318;
    /// <summary>
    /// This argument type byte must follow the opcode before its 8-byte label is read.
    /// </summary>
    private const byte TypeString8 = 0x09;

    // Threads with no registered title. =KEY points at the title of the
    // thread named KEY.
    private static readonly Dictionary<string, string> Supplemental = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INTRO"] = "In the Beginning",
        ["FINALEA"] = "=FINALEC", ["FINALEB"] = "=FINALEC",
        ["TAXIODD"] = "Taxi Driver",
        ["AMBULAN"] = "Paramedic",
        ["FIRETRU"] = "Firefighter",
        ["COPCAR"] = "Vigilante",
        ["PIMP"] = "Pimping",
        ["BURGJB"] = "Burglary",
        ["FREIGHT"] = "Freight Train",
        ["TRUCK"] = "Trucking",
        ["QUARRY"] = "Quarry",
        ["BCOUR"] = "Courier",
        ["MTBIKER"] = "Chiliad Challenge",
        ["BLOOD"] = "Blood Bowl",
        ["KICKSTA"] = "Kickstart",
        ["TRIA"] = "Triathlon",
        ["BOAT"] = "Boat School",
        ["BSKOOL"] = "Bike School",
        ["SHRANGE"] = "Ammu-Nation Shooting Range",
        ["LOWR"] = "Lowrider Challenge",
        ["POOL2"] = "Pool",
        ["OTB"] = "Inside Track Betting",
        ["DUAL"] = "Duality",
        ["SHTR"] = "They Crawled From Uranus",
        ["GRAV"] = "Go Go Space Monkey",
        ["GYMLS"] = "Gym", ["GYMSF"] = "Gym", ["GYMLV"] = "Gym",
    };

    /// <summary>
    /// Entries are in mission-table order, one per slot whose range holds a name-thread label; each
    /// keeps its slot index, so the indices can have gaps.
    /// </summary>
    public IReadOnlyList<SaMissionEntry> Missions { get; }

    private SaMissionIndex(List<SaMissionEntry> missions)
    {
        Missions = missions;
        // The lookup is case-insensitive, and TryAdd keeps the first title when two entries share
        // a thread name; entries with a null title are not indexed, so a lookup for them falls
        // through to Supplemental.
        _titleByThread = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in missions)
            if (m.Title != null) _titleByThread.TryAdd(m.ThreadName, m.Title);
    }

    private readonly Dictionary<string, string> _titleByThread;

    public static SaMissionIndex Load(string mainScmPath, Func<string, string?> text)
        => Parse(File.ReadAllBytes(mainScmPath), text);

    public static SaMissionIndex Parse(byte[] scm, Func<string, string?> text)
    {
        // Jump to segment 0, at whose code starts the thread table:
        // uint32 scmDataSize, uint32 globalVarSize, uint16 missionThreads,
        // uint16 scmObjects, uint32 mainSize, then one uint32 per thread.
        int mainJumpAt = Jump(scm, 0);
        // The header fields begin 8 bytes past the target of the second jump, which is itself
        // reached from the jump at offset 0.
        int table = Jump(scm, mainJumpAt) + 7 + 1;
        int dataSize = BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(table));
        int missionCount = BinaryPrimitives.ReadUInt16LittleEndian(scm.AsSpan(table + 8));
        // The offset table follows the 16 header bytes listed above (4+4+2+2+4).
        int offsets = table + 4 + 4 + 2 + 2 + 4;

        // Rejects a header giving zero or more than 1000 missions, or a data size that is
        // non-positive or larger than the file.
        if (missionCount is <= 0 or > 1000 || dataSize <= 0 || dataSize > scm.Length)
            throw new InvalidDataException("main.scm header not recognised");

        var all = new int[missionCount];
        for (int i = 0; i < missionCount; i++)
            all[i] = BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(offsets + i * 4));
        // The valid start offsets, sorted and deduplicated, act as range boundaries, and each
        // mission's range ends at the next larger start. Example: offsets 500, 100, 300 give
        // bounds 100, 300, 500, so the mission at 300 is scanned up to 500 and the one at 500 up
        // to the end of the file.
        var bounds = all.Where(o => o > 0 && o < scm.Length).Distinct().OrderBy(o => o).ToArray();

        var missions = new List<SaMissionEntry>(missionCount);
        for (int i = 0; i < missionCount; i++)
        {
            int start = all[i];
            // Slots with an offset outside the file are skipped, but they still advance the index
            // i.
            if (start <= 0 || start >= scm.Length) continue;
            int at = Array.FindIndex(bounds, o => o > start);
            int end = at >= 0 ? bounds[at] : scm.Length;

            string? thread = FindLabelAfter(scm, start, end, OpNameThread);
            // A slot with no name-thread label is dropped entirely, while a missing registration
            // label only leaves the key and title null.
            if (thread == null) continue;

            string? reg = FindLabelAfter(scm, start, end, OpRegisterMissionPassed);
            missions.Add(new SaMissionEntry(i, thread, reg, reg != null ? text(reg) : null));
        }

        return new SaMissionIndex(missions);
    }

    public string? TitleForThread(string threadName)
    {
        // Scanned titles win over Supplemental. A value of the form =KEY is resolved one level,
        // through scanned titles only, so FINALEA yields the scanned title of FINALEC, or null if
        // FINALEC had none.
        threadName = threadName.Trim();
        if (_titleByThread.TryGetValue(threadName, out var t)) return t;
        if (Supplemental.TryGetValue(threadName, out var s))
            return s.StartsWith('=') ? _titleByThread.GetValueOrDefault(s[1..]) : s;
        return null;
    }

    // Opcode 0002 (jump) with an int32 argument
    private static int Jump(byte[] scm, int at)
    {
        // Expects bytes 02 00 and argument type 01, followed by a 4-byte little-endian target; any
        // other bytes, or a jump running past the end, throw.
        if (at < 0 || at + 7 > scm.Length || scm[at] != 0x02 || scm[at + 1] != 0x00 || scm[at + 2] != 0x01)
            throw new InvalidDataException("main.scm segment jump not found");
        return BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(at + 3));
    }

    private static string? FindLabelAfter(byte[] scm, int start, int end, ushort opcode)
    {
        // Tries every byte offset rather than instruction boundaries, and needs 11 bytes per
        // candidate: 2 for the opcode, 1 for the type and 8 for the label. The first candidate
        // whose label passes TryLabel is returned.
        for (int at = start; at + 11 <= end; at++)
        {
            // Masking with 0x7FFF clears the top bit, so the opcode matches with that bit set or
            // clear.
            if ((BinaryPrimitives.ReadUInt16LittleEndian(scm.AsSpan(at)) & 0x7FFF) != opcode) continue;
            if (scm[at + 2] != TypeString8) continue;
            if (TryLabel(scm, at + 3, out var label)) return label;
        }
        return null;
    }

    private static bool TryLabel(byte[] scm, int at, out string label)
    {
        label = "";
        var field = scm.AsSpan(at, 8);
        // The label ends at the first NUL; if there is none, all 8 bytes count, and an empty label
        // is rejected.
        int len = field.IndexOf((byte)0);
        if (len < 0) len = 8;
        if (len == 0) return false;

        var bytes = field[..len];
        foreach (byte b in bytes)
        {
            // Only ASCII letters, digits and underscore are accepted, which rejects byte runs that
            // merely look like the opcode.
            if (!(b is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z')
                or (>= (byte)'0' and <= (byte)'9') or (byte)'_')) return false;
        }
        label = Encoding.ASCII.GetString(bytes);
        return true;
    }
}
