using System.Buffers;
using System.Text;

namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// A GTA III / Vice City (GXT v1) text table: every key in it (zone names, vehicle names,
/// HUD text, loading screens) maps to its localized string. Parses both the single-table
/// and the multi-table (TABL) layout.
/// </summary>
public sealed class ClassicGxt
{
    private readonly Dictionary<string, string> _main = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _other = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _main.Count + _other.Count;

    public static ClassicGxt Load(string path) => Parse(File.ReadAllBytes(path));

    public static ClassicGxt Parse(byte[] data)
    {
        var gxt = new ClassicGxt();
        // Tag returns an empty string on files shorter than four bytes, so those fall through to
        // the invalid-data error.
        var first = Tag(data, 0);
        if (first == "TKEY")
        {
            // A single table at the start of the file.
            ReadTable(data, 0, gxt._main);
        }
        else if (first == "TABL")
        {
            // Each table directory entry is 12 bytes: an 8-byte name and a 4-byte offset, e.g. a
            // length of 36 gives 3 tables.
            var tableLength = I32(data, 4);
            for (var i = 0; i < tableLength / 12; i++)
            {
                var entry = 8 + i * 12;
                var name = Ascii(data, entry, 8);
                var offset = I32(data, entry + 8);
                var target = name == "MAIN" ? gxt._main : gxt._other;
                // MAIN's offset points straight at TKEY; other tables carry an 8-byte name header
                // before their TKEY, hence the skip.
                ReadTable(data, name == "MAIN" ? offset : offset + 8, target);
            }
        }
        else
        {
            throw new InvalidDataException("Not a GTA III / Vice City GXT file");
        }
        return gxt;
    }

    /// <summary>
    /// A key table starts at keyPos: TKEY carries its byte length, and the pair data (TDAT)
    /// follows it immediately with its own byte length. Each key maps to a byte offset from
    /// the start of the pair data, relative to TDAT's data - not its header. The key count is
    /// derived from the key section's byte length.
    /// </summary>
    private static void ReadTable(byte[] d, int keyPos, Dictionary<string, string> target)
    {
        if (Tag(d, keyPos) != "TKEY")
        {
            throw new InvalidDataException("GXT: TKEY section not found");
        }
        var keysBytes = I32(d, keyPos + 4);
        // TDAT follows the key section directly: header at keyPos, 8 bytes of TKEY header, then
        // keysBytes of entries.
        var tdat = keyPos + 8 + keysBytes;
        if (Tag(d, tdat) != "TDAT")
        {
            throw new InvalidDataException("GXT: TDAT section not found");
        }
        var start = tdat + 8;
        // Clamped to the file length so a TDAT length overstating the data cannot read past the
        // array.
        var end = Math.Min(d.Length, start + I32(d, tdat + 4));
        for (var i = 0; i < keysBytes / 12; i++)
        {
            // Each key entry is 12 bytes: a 4-byte offset into TDAT data followed by an 8-byte
            // key.
            var e = keyPos + 8 + i * 12;
            var offset = I32(d, e);
            var key = Ascii(d, e + 4, 8);
            if (key.Length == 0 || offset < 0 || start + offset >= end)
            {
                continue;
            }
            // TryAdd keeps the first entry for a repeated key; within _other, the earliest table
            // wins.
            target.TryAdd(key, Wide(d, start + offset, end));
        }
    }

    public string? Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }
        key = key.Trim();
        // MAIN takes precedence over the other tables for a key present in both.
        if (_main.TryGetValue(key, out var value) || _other.TryGetValue(key, out value))
        {
            // Cleaning happens on every lookup; the stored strings keep their formatting tokens.
            return GxtText.Clean(value);
        }
        return null;
    }

    private static string Tag(byte[] d, int o) =>
        o < 0 || o + 4 > d.Length ? "" : Encoding.ASCII.GetString(d, o, 4);

    private static int I32(byte[] d, int o) => BitConverter.ToInt32(d, o);

    /// <summary>A fixed-width, NUL-padded ASCII field (an 8-byte GXT key or table name).</summary>
    private static string Ascii(byte[] d, int o, int max)
    {
        var span = d.AsSpan(o, max);
        var nul = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(nul < 0 ? span : span[..nul]).Trim();
    }

    /// <summary>A NUL-terminated UTF-16 string within [o, end).</summary>
    private static string Wide(byte[] d, int o, int end)
    {
        var sb = new StringBuilder();
        // Stops before a trailing odd byte so a two-byte read never crosses end.
        for (var p = o; p + 1 < end; p += 2)
        {
            var c = (char)BitConverter.ToUInt16(d, p);
            if (c == 0) break;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
