using System.Buffers.Binary;
using System.Text;

namespace GtaTrilogyRpc.Games.SanAndreas.Data;

public sealed record SaSaveInfo(
    string Path,
    DateTime LastWriteTime,
    string SaveName,
    double CompletionPercent,
    string? LastMissionPassedKey);

/// <summary>
/// San Andreas save format.
///
/// A save file is 202,752 bytes with a uint32 checksum at the very end,
/// which is the byte-sum of everything before it.
///
/// Up to 28 BLOCK markers are read. The first block holds the save name;
/// block 16 begins with two floats, used progress and total progress,
/// which give the completion percentage, and carries the 8-byte
/// mission-passed key at a fixed offset.
/// </summary>
public static class SaSaveFile
{
    public const int FileSize = 202_752;
    private const int BlockCount = 28;
    private const int StatsBlock = 16;
    private const int LastMissionPassedOffset = 0x544;

    private static readonly byte[] BlockTag = "BLOCK"u8.ToArray();

    public static string DefaultUserFilesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "GTA San Andreas User Files");

    public static SaSaveInfo? FindMostRecent(string directory)
    {
        if (!Directory.Exists(directory)) return null;

        // Save slots 1 to 8, newest first. Unreadable or invalid slots fall through to the next
        // oldest.
        foreach (var f in Enumerable.Range(1, 8)
            .Select(i => new FileInfo(Path.Combine(directory, $"GTASAsf{i}.b")))
            .Where(f => f.Exists)
            .OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try
            {
                var info = Parse(File.ReadAllBytes(f.FullName), f.FullName, f.LastWriteTime);
                if (info != null) return info;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    public static SaSaveInfo? Parse(byte[] data, string path, DateTime lastWrite)
    {
        if (data.Length != FileSize) return null;

        uint sum = 0;
        for (int i = 0; i < FileSize - 4; i++) sum += data[i];
        // The checksum is a 32-bit sum that wraps on overflow. A wrong file size or a checksum
        // mismatch makes the file count as unreadable, not as an error.
        if (sum != BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(FileSize - 4))) return null;

        var blocks = new List<int>(BlockCount);
        int at = 0;
        while (blocks.Count < BlockCount)
        {
            // The search stops before the 4-byte checksum. Each recorded offset points just past
            // the "BLOCK" tag.
            int p = data.AsSpan(at, FileSize - 4 - at).IndexOf(BlockTag);
            if (p < 0) break;
            blocks.Add(at + p + BlockTag.Length);
            at += p + BlockTag.Length;
        }
        // Block 17 must exist too, because it bounds how far the stats block can be read.
        if (blocks.Count <= StatsBlock + 1) return null;

        int stats = blocks[StatsBlock];
        float used = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(stats));
        float total = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(stats + 4));
        if (!float.IsFinite(used) || !float.IsFinite(total) || total <= 0 || used < 0) return null;
        // Capped at 100. For example, used 150 and total 120 would give 125, which is reported as
        // 100.
        double pct = Math.Min(100d, used * 100d / total);

        // The name begins 4 bytes into the first block and is at most 100 bytes, cut at the first
        // NUL.
        string name = ReadAscii(data, blocks[0] + 4, 100);

        // The key is read only if its 8 bytes end at or before the start of block 17. Otherwise it
        // is null.
        string? key = stats + LastMissionPassedOffset + 8 <= blocks[17]
            ? NullIfEmpty(ReadAscii(data, stats + LastMissionPassedOffset, 8)) : null;

        return new SaSaveInfo(path, lastWrite, name, pct, key);
    }

    private static string ReadAscii(byte[] d, int at, int max)
    {
        var span = d.AsSpan(at, max);
        int end = span.IndexOf((byte)0);
        // Latin-1 maps each byte to one character, so no byte makes decoding fail.
        return Encoding.Latin1.GetString(end < 0 ? span : span[..end]).Trim();
    }

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;
}
