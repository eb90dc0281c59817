using System.Text;

namespace GtaTrilogyRpc.Tests;

// Builds the game's data files in the layouts the parsers read.
internal static class TestData
{
    // A GTA III / Vice City key table: TKEY with 12-byte entries, then TDAT with UTF-16 texts.
    public static byte[] ClassicTable(params (string Key, string Text)[] entries)
    {
        var keys = new MemoryStream();
        var texts = new MemoryStream();
        foreach (var (key, text) in entries)
        {
            keys.Write(BitConverter.GetBytes((int)texts.Length));
            keys.Write(Fixed(key, 8));
            texts.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }
        return Concat(Encoding.ASCII.GetBytes("TKEY"), BitConverter.GetBytes((int)keys.Length), keys.ToArray(),
            Encoding.ASCII.GetBytes("TDAT"), BitConverter.GetBytes((int)texts.Length), texts.ToArray());
    }

    // The TABL layout: MAIN's offset points at its TKEY, other tables' at an 8-byte name before it.
    public static byte[] ClassicTabl(byte[] main, string otherName, byte[] other)
    {
        int mainAt = 8 + 24, otherAt = mainAt + main.Length;
        return Concat(Encoding.ASCII.GetBytes("TABL"), BitConverter.GetBytes(24),
            Fixed("MAIN", 8), BitConverter.GetBytes(mainAt), Fixed(otherName, 8), BitConverter.GetBytes(otherAt),
            main, Fixed(otherName, 8), other);
    }

    // A San Andreas GXT (version 4) with one MAIN table keyed by the CRC-32 of each key.
    public static byte[] SaGxt(bool wide, params (string Key, string Text)[] entries)
    {
        var keys = new MemoryStream();
        var texts = new MemoryStream();
        foreach (var (key, text) in entries)
        {
            keys.Write(BitConverter.GetBytes((int)texts.Length));
            keys.Write(BitConverter.GetBytes(Games.SanAndreas.Data.SaGxt.Hash(key)));
            texts.Write(wide ? Encoding.Unicode.GetBytes(text + "\0") : Encoding.Latin1.GetBytes(text + "\0"));
        }
        return Concat(BitConverter.GetBytes((ushort)4), BitConverter.GetBytes((ushort)(wide ? 16 : 8)),
            Encoding.ASCII.GetBytes("TABL"), BitConverter.GetBytes(12), Fixed("MAIN", 8), BitConverter.GetBytes(24),
            Encoding.ASCII.GetBytes("TKEY"), BitConverter.GetBytes((int)keys.Length), keys.ToArray(),
            Encoding.ASCII.GetBytes("TDAT"), BitConverter.GetBytes((int)texts.Length), texts.ToArray());
    }

    // A GTA III main.scm: two segment jumps, the mission header, its offset table, then the missions.
    public static byte[] ClassicScm(params byte[][] missions) => Scm(12, missions);

    // A San Andreas main.scm, whose thread table starts 16 bytes into the header.
    public static byte[] SaScm(params byte[][] missions) => Scm(16, missions);

    private static byte[] Scm(int tableAt, byte[][] missions)
    {
        int header = 24, first = header + tableAt + missions.Length * 4;
        var table = new MemoryStream();
        int at = first;
        foreach (var m in missions)
        {
            table.Write(BitConverter.GetBytes(at));
            at += m.Length;
        }
        var head = new byte[tableAt];
        BitConverter.GetBytes(first).CopyTo(head, 0);
        BitConverter.GetBytes((ushort)missions.Length).CopyTo(head, 8);
        return Concat([Jump(8), [0], Jump(16), [0], Jump(0), [0], head, table.ToArray(), .. missions]);
    }

    private static byte[] Jump(int to) => Concat([0x02, 0x00, 0x01], BitConverter.GetBytes(to));

    // An opcode with an 8-byte label; San Andreas puts a string type byte (09) between them.
    public static byte[] Op(ushort opcode, string label, bool sa = false) =>
        Concat(BitConverter.GetBytes(opcode), sa ? [0x09] : [], Fixed(label, 8));

    // PRINT_BIG (00BA) with a label, a time and a style operand.
    public static byte[] PrintBig(string label, sbyte style) => Concat(Op(0x00BA, label), [0x04, 100, 0x04, (byte)style]);

    public static byte[] Pad(int count) => new byte[count];

    // A San Andreas save: 28 BLOCK markers 2000 bytes apart, the name in block 0, the progress floats
    // and last mission key in block 16, and the byte-sum checksum at the end.
    public static byte[] SaSave(float made, float total, string name, string? key = null, int block17At = 0)
    {
        var data = new byte[Games.SanAndreas.Data.SaSaveFile.FileSize];
        for (int i = 0; i < 28; i++)
            Encoding.ASCII.GetBytes("BLOCK").CopyTo(data, i == 17 && block17At > 0 ? block17At : i * 2000);
        Encoding.ASCII.GetBytes(name).CopyTo(data, 5 + 4);
        int stats = 16 * 2000 + 5;
        BitConverter.GetBytes(made).CopyTo(data, stats);
        BitConverter.GetBytes(total).CopyTo(data, stats + 4);
        if (key is not null)
            Encoding.ASCII.GetBytes(key).CopyTo(data, stats + 0x544);
        return Checksum(data);
    }

    public static byte[] Checksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length - 4; i++) sum += data[i];
        BitConverter.GetBytes(sum).CopyTo(data, data.Length - 4);
        return data;
    }

    public static byte[] Fixed(string s, int length)
    {
        var bytes = new byte[length];
        Encoding.ASCII.GetBytes(s).CopyTo(bytes, 0);
        return bytes;
    }

    public static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gtarpc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
