/*
 * Builds a mission-title index from a classic main.scm. It follows two segment jumps to reach the
 * mission header and reads the mission count and offset table. Each mission's bytes run up to the
 * next larger distinct offset, or to the end of the file. In each span it looks for a thread name,
 * a registered title and big styled printed titles. BuildSections turns the printed titles into
 * contiguous byte ranges. TitleForThread then answers by thread name, optionally narrowed by a
 * script offset, and falls back to the supplemental map.
 */
using System.Buffers.Binary;
using System.Text;

namespace GtaTrilogyRpc.Games.Common.Data;

public sealed class ClassicMissionIndex
{
    private const ushort OpNameThread = 0x03A4;

    private const ushort OpRegisterMissionPassed = 0x0318;

    private const ushort OpPrintBig = 0x00BA;

    /// <summary>
    /// A PrintBig only counts as a title when its second integer operand equals this value.
    /// </summary>
    private const int MissionTitleStyle = 2;

    public IReadOnlyList<ClassicMissionEntry> Missions { get; }

    /// <summary>
    /// Holds only missions that have sections. With TryAdd, the first mission with a given thread
    /// name wins over later duplicates.
    /// </summary>
    private readonly Dictionary<string, ClassicMissionEntry> _byThread =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IReadOnlyDictionary<string, string> _supplemental;

    private ClassicMissionIndex(
        List<ClassicMissionEntry> missions,
        IReadOnlyDictionary<string, string> supplemental)
    {
        Missions = missions;
        // A null supplemental map becomes empty, so unknown threads simply return null.
        _supplemental = supplemental ?? new Dictionary<string, string>();

        foreach (var mission in missions)
            if (mission.Sections.Count > 0)
                _byThread.TryAdd(mission.ThreadName, mission);
    }

    /// <summary>
    /// <paramref name="nonTitleKeys"/>: GXT keys that are shown styled
    /// mid-mission without being the mission's name; they never open a
    /// title section.
    /// </summary>
    public static ClassicMissionIndex Load(
        string mainScmPath,
        Func<string, string?> text,
        IReadOnlyDictionary<string, string>? supplemental = null,
        IReadOnlySet<string>? nonTitleKeys = null) =>
        Parse(File.ReadAllBytes(mainScmPath), text, supplemental, nonTitleKeys);

    public static ClassicMissionIndex Parse(
        byte[] scm,
        Func<string, string?> text,
        IReadOnlyDictionary<string, string>? supplemental = null,
        IReadOnlySet<string>? nonTitleKeys = null)
    {
        int firstJump = Jump(scm, 0);
        // The jump at offset 0 leads to a second jump, and the header starts 7 bytes (the jump
        // instruction) plus 1 byte past that jump's target. For example, a target of 0x1000 gives
        // a header at 0x1008, a count at 0x1010 and the offset table at 0x1014.
        int missionJump = Jump(scm, firstJump) + 7 + 1;
        int missionScriptSize = BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(missionJump));
        int missionCount = BinaryPrimitives.ReadUInt16LittleEndian(scm.AsSpan(missionJump + 8));
        int table = missionJump + 4 + 4 + 4;

        // These bounds reject files whose header does not match this layout before any table entry
        // is read.
        if (missionCount is <= 0 or > 1000 || missionScriptSize <= 0 ||
            missionScriptSize > scm.Length || table + missionCount * 4 > scm.Length)
            throw new InvalidDataException("main.scm header not recognised");

        var offsets = new int[missionCount];
        for (int i = 0; i < missionCount; i++)
            offsets[i] = BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(table + i * 4));

        // These sorted, de-duplicated offsets are the boundaries that end each mission's span.
        var starts = offsets
            .Where(o => o > 0 && o < scm.Length)
            .Distinct()
            .OrderBy(o => o)
            .ToArray();

        var missions = new List<ClassicMissionEntry>(missionCount);

        for (int k = 0; k < missionCount; k++)
        {
            int start = offsets[k];
            // Invalid offsets are skipped instead of renumbered, so Index k always matches the
            // table slot.
            if (start is <= 0 || start >= scm.Length)
                continue;

            // For example, offsets 500, 200 and 900 in a 1200-byte file give the spans 200–500,
            // 500–900 and 900–1200.
            int following = Array.FindIndex(starts, o => o > start);
            int end = following >= 0 ? starts[following] : scm.Length;

            // A mission with no thread-name label is dropped, since it could never be looked up.
            string? threadName = FindLabels(scm, start, end, OpNameThread).Select(l => l.Label).FirstOrDefault();
            if (threadName is null)
                continue;

            // Takes the first registered label whose text resolves to something non-blank.
            Titled? registered = FindLabels(scm, start, end, OpRegisterMissionPassed)
                .Select(l => Resolve(l.Label, text))
                .FirstOrDefault(t => t is not null);

            var displayed = new List<(int Relative, Titled Titled)>();
            foreach (var (pos, key) in FindLabels(scm, start, end, OpPrintBig))
            {
                if (nonTitleKeys?.Contains(key) is true)
                    continue;

                // The operands start after the 2-byte opcode and the 8-byte label.
                if (!HasStyle(scm, pos + 2 + 8, end, MissionTitleStyle))
                    continue;

                if (Resolve(key, text) is { } titled)
                    displayed.Add((pos - start, titled));
            }

            missions.Add(new ClassicMissionEntry(
                k,
                threadName,
                end - start,
                registered?.Key,
                registered?.Title,
                BuildSections(end - start, registered, displayed)));
        }

        return new ClassicMissionIndex(missions, supplemental);
    }

    private sealed record Titled(string Key, string Title);

    /// <summary>
    /// Returns null when the key is missing or its text is blank, so those labels never become
    /// titles.
    /// </summary>
    private static Titled? Resolve(string key, Func<string, string?> text)
    {
        var raw = text(key);
        if (raw is null || string.IsNullOrWhiteSpace(raw))
            return null;

        return new Titled(key, StripQuotes(raw));
    }

    /// <summary>
    /// Consecutive displays of the same title merge. For example, with length 1000, registered A
    /// never shown, and displays B@100, B@400, C@700, the result is A 0–100, B 100–700, C 700–1000.
    /// When the registered title is shown, the first displayed title covers from 0.
    /// </summary>
    private static List<ClassicTitleSection> BuildSections(
        int length,
        Titled? registered,
        List<(int Relative, Titled Titled)> displayed)
    {
        var sections = new List<ClassicTitleSection>();

        // A registered title that is never displayed leads; otherwise the
        // first displayed title opens the mission.
        if (displayed.Count == 0)
        {
            if (registered is not null)
                sections.Add(new ClassicTitleSection(0, length, registered.Key, registered.Title));
            return sections;
        }

        // Titles are compared by their text, not by their key, so two keys with equal text count
        // as the same title.
        bool registeredShown = registered is not null &&
            displayed.Any(d => d.Titled.Title == registered.Title);
        var current = registered is not null && !registeredShown
            ? registered
            : displayed[0].Titled;

        int from = 0;
        foreach (var (rel, titled) in displayed)
        {
            if (titled.Title == current.Title)
                continue;

            sections.Add(new ClassicTitleSection(from, rel, current.Key, current.Title));
            from = rel;
            current = titled;
        }

        sections.Add(new ClassicTitleSection(from, length, current.Key, current.Title));
        return sections;
    }

    public string? TitleForThread(string threadName, int? scriptOffset = null)
    {
        threadName = threadName.Trim();
        if (_byThread.TryGetValue(threadName, out var entry))
            return TitleAt(entry, scriptOffset);

        if (!_supplemental.TryGetValue(threadName, out string? title))
            return null;

        // A value of "=name" borrows the title of another indexed thread, asked without an offset.
        if (title.StartsWith('='))
            return _byThread.TryGetValue(title[1..], out var twin) ? TitleAt(twin, null) : null;

        return title;
    }

    private static string? TitleAt(ClassicMissionEntry entry, int? offset)
    {
        // An offset inside the script picks the section that contains it.
        if (offset is { } off && off >= 0 && off < entry.Length)
            return entry.Sections.FirstOrDefault(s => off >= s.Start && off < s.End)?.Title;

        // Without a usable offset, a title is returned only when all sections agree on one.
        var titles = entry.Sections.Select(s => s.Title).Distinct().ToList();
        return titles.Count == 1 ? titles[0] : null;
    }

    /// <summary>
    /// Target of the segment jump (opcode 0x0002) at <paramref name="at"/>.
    /// </summary>
    private static int Jump(byte[] scm, int at)
    {
        // Checks the opcode bytes 02 00 followed by the 01 tag of a 4-byte integer operand, which
        // is read as the target.
        if (at < 0 || at + 7 > scm.Length ||
            scm[at] != 0x02 || scm[at + 1] != 0x00 || scm[at + 2] != 0x01)
            throw new InvalidDataException("main.scm segment jump not found");

        return BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(at + 3));
    }

    /// <summary>
    /// Every occurrence of <paramref name="opcode"/> in range (negation bit
    /// ignored) that is followed by an immediate GXT label, as (position, label).
    /// </summary>
    private static IEnumerable<(int Pos, string Label)> FindLabels(byte[] scm, int start, int end, ushort opcode)
    {
        // Scans every byte position, not instruction boundaries, so TryLabel's checks decide which
        // matches count. The condition keeps the opcode and the 8-byte label inside the span.
        for (int i = start; i + 10 <= end; i++)
        {
            // Masking 0x7FFF lets both the plain and the negated form of the opcode match.
            if ((BinaryPrimitives.ReadUInt16LittleEndian(scm.AsSpan(i)) & 0x7FFF) != opcode)
                continue;

            if (TryLabel(scm, i + 2, out string label))
                yield return (i, label);
        }
    }

    /// <summary>
    /// True when the second integer operand at <paramref name="q"/> is
    /// <paramref name="style"/>.
    /// </summary>
    private static bool HasStyle(byte[] scm, int q, int end, int style)
    {
        // The first integer operand is skipped and only the second is compared.
        return TrySkipInt(scm, ref q, end, out _) &&
               TrySkipInt(scm, ref q, end, out int value) &&
               value == style;
    }

    /// <summary>
    /// Advances <paramref name="q"/> past one int operand tag (01/04/05).
    /// </summary>
    private static bool TrySkipInt(byte[] scm, ref int q, int end, out int value)
    {
        value = 0;
        if (q >= end)
            return false;

        switch (scm[q])
        {
            case 0x01: // 4-byte integer
                if (q + 5 > end)
                    return false;
                value = BinaryPrimitives.ReadInt32LittleEndian(scm.AsSpan(q + 1));
                q += 5;
                return true;
            case 0x04: // 1-byte integer
                if (q + 2 > end)
                    return false;
                // The byte is sign-extended, so 0xFF reads as -1.
                value = (sbyte)scm[q + 1];
                q += 2;
                return true;
            case 0x05: // 2-byte integer
                if (q + 3 > end)
                    return false;
                value = BinaryPrimitives.ReadInt16LittleEndian(scm.AsSpan(q + 1));
                q += 3;
                return true;
            default:
                return false;
        }
    }

    internal static string StripQuotes(string s)
    {
        s = s.Trim();
        // For example, "  'Foo ' " becomes "Foo". A lone quote is left unchanged.
        return s.Length >= 2 && s[0] == '\'' && s[^1] == '\'' ? s[1..^1].Trim() : s;
    }

    internal static bool TryLabel(byte[] scm, int at, out string label)
    {
        label = "";
        // Needs 8 bytes at the position. FindLabels' bound guarantees this.
        var span = scm.AsSpan(at, 8);
        int length = span.IndexOf((byte)0);
        if (length < 0)
            length = 8;
        // A label without a NUL uses all 8 bytes. Labels shorter than 2 characters are rejected.
        if (length < 2)
            return false;

        var chars = span[..length];
        // Only ASCII letters, digits and underscores are allowed, which filters out operand bytes
        // that happen to follow a matching opcode.
        foreach (byte b in chars)
            if (!(b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9' or (byte)'_'))
                return false;

        label = Encoding.ASCII.GetString(chars);
        return true;
    }
}
