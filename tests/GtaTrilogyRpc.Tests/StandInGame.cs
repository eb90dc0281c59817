/*
 * Writes a game image into a file in a fresh temp folder and runs the stubs/game/game process on
 * it, so tests change the game's memory by writing into the file. Set turns a virtual address into
 * a file offset from PreferredBase, and WriteFile adds data files next to the executable. Start
 * launches the process. Dispose stops it and then deletes the folder.
 */
using System.Diagnostics;
using System.Text;

namespace GtaTrilogyRpc.Tests;

// An install folder whose executable image the stand-in game (stubs/game/game) maps at its base;
// the Set methods write into the image file, which the running game shows at once.
internal sealed class StandInGame : IDisposable
{
    /// <summary>
    /// The address the image is mapped at; every Set subtracts it.
    /// </summary>
    public const uint PreferredBase = 0x400000;

    private readonly FileStream _image;
    private Process? _process;

    public string Folder { get; } = TestData.TempDir();

    public StandInGame(string exeName, uint size)
    {
        // CreateNew fails if the file already exists. Sharing read and write lets the game process
        // open the file while this stream stays open.
        _image = new FileStream(Path.Combine(Folder, exeName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
        // The image starts zero-filled to size bytes, so any field not set reads as 0.
        _image.SetLength(size);
    }

    // The PE header fields ProcessMemory.TryReadPeHeader reads.
    public void PeHeader(uint timeDateStamp)
    {
        // 0x3C holds the offset of the PE header, 0x80, where the "PE\0\0" signature is written.
        Set(PreferredBase + 0x3C, 0x80u);
        Set(PreferredBase + 0x80, 0x00004550u);
        // TimeDateStamp sits 8 bytes into the header, after the 4-byte signature and the machine
        // and section-count fields.
        Set(PreferredBase + 0x88, timeDateStamp);
        // SizeOfImage is at 0x38 in the optional header, which starts after the 4-byte signature
        // and the 20-byte file header.
        Set(PreferredBase + 0x80 + 4 + 20 + 0x38, (uint)_image.Length);
    }

    public void Set(uint address, params byte[] bytes)
    {
        // For example, address 0x400088 maps to file offset 0x88.
        _image.Position = address - PreferredBase;
        _image.Write(bytes);
        // Flushing puts the bytes into the file before Set returns.
        _image.Flush();
    }

    public void Set(uint address, uint value) => Set(address, BitConverter.GetBytes(value));

    public void Set(uint address, params float[] values) => Set(address, values.SelectMany(BitConverter.GetBytes).ToArray());

    public void Set(uint address, string ascii) => Set(address, Encoding.ASCII.GetBytes(ascii + "\0"));

    public void WriteFile(string relativePath, byte[] data)
    {
        var path = Path.Combine(Folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    public void WriteFile(string relativePath, params string[] lines) => WriteFile(relativePath, Encoding.ASCII.GetBytes(string.Join("\n", lines)));

    // Starts the game and waits until it has mapped the image and taken the image's name.
    public Process Start(uint @base = PreferredBase)
    {
        var game = Path.Combine(RepositoryRoot(), "stubs", "game", "game");
        // Passes the image path and the base in hex, such as 0x400000, as arguments.
        _process = Process.Start(game, [_image.Name, $"0x{@base:X}"]);
        var name = Path.GetFileNameWithoutExtension(_image.Name);
        // On Linux, /proc/<pid>/comm holds the process name. Polling up to 100 times at 20 ms
        // gives the game about two seconds to take the image's name, and the process is returned
        // either way.
        for (var i = 0; i < 100 && File.ReadAllText($"/proc/{_process.Id}/comm").Trim() != name; i++)
            Thread.Sleep(20);
        return _process;
    }

    private static string RepositoryRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder that holds GtaTrilogyRpc.slnx.
        while (!File.Exists(Path.Combine(dir, "GtaTrilogyRpc.slnx")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        // A process that has already exited is not killed. Waiting after Kill makes sure the
        // process is gone before the folder is deleted.
        if (_process is { HasExited: false })
        {
            _process.Kill();
            _process.WaitForExit();
        }
        // The stream is closed before the folder holding its file is removed.
        _image.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
