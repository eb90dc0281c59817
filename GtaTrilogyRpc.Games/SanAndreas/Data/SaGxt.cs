/*
 * Parses a version 4 GXT file, where a TABL section lists named tables, each table's TKEY block
 * gives a text offset and key hash per entry, and the strings sit in the TDAT block after it. MAIN
 * entries go to one dictionary and entries of all other tables to another; Get hashes a key with
 * Hash and looks in both, MAIN first.
 */
using System.Text;
using GtaTrilogyRpc.Games.Common.Data;

namespace GtaTrilogyRpc.Games.SanAndreas.Data;

/// <summary>
/// Loader for a San Andreas GXT text file.
/// </summary>
public sealed class SaGxt
{
    // The game hashes keys case insensitively (CRC-32 over the upper cased ASCII).
    private readonly Dictionary<uint, string> _main = new();
    /// <summary>
    /// Holds entries from every non-MAIN table merged together.
    /// </summary>
    private readonly Dictionary<uint, string> _other = new();

    /// <summary>
    /// A hash present in both dictionaries is counted twice.
    /// </summary>
    public int Count => _main.Count + _other.Count;

    public static SaGxt Load(string path) => Parse(File.ReadAllBytes(path));

    public static SaGxt Parse(byte[] data)
    {
        var gxt = new SaGxt();
        var d = new SpanReader(data);

        var version = d.U16(0);
        var lettersBits = d.U16(2);
        if (version != 4 || lettersBits is not (8 or 16))
        {
            throw new InvalidDataException($"Unsupported GXT format (version {version}, {lettersBits} bits per char)");
        }

        if (d.Tag(4) != "TABL")
        {
            throw new InvalidDataException("GXT: TABL section not found");
        }

        var tabl = d.I32(8);
        // The TABL size in bytes over 12-byte entries gives the table count, so a size of 24 gives
        // entries at offsets 12 and 24, each an 8-byte name then a 4-byte offset.
        for (var i = 0; i < tabl / 12; i++)
        {
            var entry = 12 + i * 12;
            var name = d.AsciiZ(entry, 8);
            var tableOffset = d.I32(entry + 8);
            var isMain = name == "MAIN";
            // Non-MAIN tables have 8 bytes ahead of their TKEY tag, skipped here; a table lacking
            // the TKEY or TDAT tag is skipped rather than failing the whole file.
            var table = isMain ? tableOffset : tableOffset + 8;
            if (d.Tag(table) != "TKEY")
            {
                continue;
            }

            var tkey = d.I32(table + 4);
            var tdat = table + 8 + tkey;
            if (d.Tag(tdat) != "TDAT")
            {
                continue;
            }

            var tdatDataStart = tdat + 8; // past the TDAT header
            var dictionary = isMain ? gxt._main : gxt._other;
            for (var k = 0; k < tkey / 8; k++)
            {
                var key = table + 8 + k * 8;
                // Each 8-byte key holds an offset relative to the TDAT data, then the hash; TryAdd
                // keeps the first text for a repeated hash.
                var offset = d.I32(key);
                var hash = d.U32(key + 4);
                var text = lettersBits == 8 ? d.ByteString(tdatDataStart + offset) : d.WideString(tdatDataStart + offset);
                dictionary.TryAdd(hash, text);
            }
        }

        return gxt;
    }

    /// <summary>Case insensitive lookup. Returns null when the key is unknown.</summary>
    public string? Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var hash = Hash(key);
        return _main.TryGetValue(hash, out var value) || _other.TryGetValue(hash, out value) ? Clean(value) : null;
    }

    public IEnumerable<uint> FindHashes(Func<string, bool> predicate)
        => _main.Concat(_other).Where(kv => predicate(Clean(kv.Value))).Select(kv => kv.Key);

    /// <summary>CRC-32 over the upper cased ASCII characters, as used by the game's gxt keys.</summary>
    public static uint Hash(string key)
    {
        var crc = uint.MaxValue;
        var clean = key.ToUpperInvariant();
        for (var i = 0; i < clean.Length; i++)
        {
            crc ^= (byte)clean[i];
            for (var bit = 0; bit < 8; bit++)
            {
                // Reflected CRC-32 step with polynomial 0xEDB88320 from an all-ones start, with no
                // final inversion; each character is cast to a byte, so only its low 8 bits count.
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        return crc;
    }

    internal static string Clean(string s) => GxtText.Clean(s);

    private readonly ref struct SpanReader(byte[] d)
    {
        public ushort U16(int o) => BitConverter.ToUInt16(d.AsSpan(o, 2));
        public int I32(int o) => BitConverter.ToInt32(d.AsSpan(o, 4));
        public uint U32(int o) => BitConverter.ToUInt32(d.AsSpan(o, 4));
        /// <summary>
        /// Unlike the other readers, Tag returns an empty string instead of throwing when the 4
        /// bytes fall outside the data, which is what lets Parse skip tables with bad offsets.
        /// </summary>
        public string Tag(int o) => o < 0 || o + 4 > d.Length ? "" : Encoding.ASCII.GetString(d.AsSpan(o, 4));

        public string AsciiZ(int o, int max)
        {
            var s = d.AsSpan(o, max);
            var end = s.IndexOf((byte)0);
            return Encoding.ASCII.GetString(end < 0 ? s : s[..end]);
        }

        public string ByteString(int o)
        {
            var s = d.AsSpan(o);
            var end = s.IndexOf((byte)0);
            return Encoding.Latin1.GetString(end < 0 ? s : s[..end]);
        }

        public string WideString(int o)
        {
            var sb = new StringBuilder();
            // Reads 16-bit units in host byte order until a zero unit or the end of the data; a
            // trailing odd byte is ignored.
            for (var p = o; p + 1 < d.Length; p += 2)
            {
                var c = (char)BitConverter.ToUInt16(d.AsSpan(p, 2));
                if (c == 0)
                {
                    break;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
