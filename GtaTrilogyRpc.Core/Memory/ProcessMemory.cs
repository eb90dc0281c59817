using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GtaTrilogyRpc.Core.Memory;

/// <summary>
/// A handle to another process with read-only access to its memory.
///
/// Uses only <c>PROCESS_VM_READ | PROCESS_QUERY_INFORMATION</c>: no write access and no remote
/// thread creation.
/// </summary>
public sealed class ProcessMemory : IDisposable
{
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint LIST_MODULES_32BIT = 0x01;
    private const uint LIST_MODULES_ALL = 0x03;

    private readonly SafeProcessHandle _handle;

    public int ProcessId { get; }

    /// <summary>Load address of the game's main (.exe) module, or 0 if not yet known.</summary>
    public ulong MainModuleBase { get; private set; }

    /// <summary>Path of the main module, used to tell which version of the game this process is.</summary>
    public string? MainModulePath { get; private set; }

    private ProcessMemory(int pid, SafeProcessHandle handle, ulong moduleBase, string? path)
    {
        ProcessId = pid;
        _handle = handle;
        MainModuleBase = moduleBase;
        MainModulePath = path;
    }

    public static ProcessMemory Open(int pid)
    {
        // Requests only read and query rights; a game running as administrator makes this fail
        // with access denied, which the presence service looks for.
        var handle = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, inherit: false, pid);
        if (handle.IsInvalid)
        {
            // Carries the native error code, which callers use to tell access denied from other
            // failures.
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"OpenProcess({pid}) failed");
        }

        var (moduleBase, path) = FindMainModule(handle);
        return new ProcessMemory(pid, handle, moduleBase, path);
    }

    private static (ulong Base, string? Path) FindMainModule(SafeProcessHandle handle)
    {
        // The main EXE of a 32-bit game is normally found by the 32-bit enumeration flag, but
        // fall back to all modules in case the target reads as a different bitness from here.
        foreach (var flag in new[] { LIST_MODULES_32BIT, LIST_MODULES_ALL })
        {
            // Only the first module is needed; the enumeration lists the main executable first.
            var modules = new IntPtr[1];
            // A one-slot buffer is enough, since the call fills what fits and still succeeds.
            if (EnumProcessModulesEx(handle, modules, (uint)IntPtr.Size, out _, flag) && modules[0] != 0)
            {
                var sb = new StringBuilder(1024);
                var path = GetModuleFileNameEx(handle, modules[0], sb, (uint)sb.Capacity) > 0 ? sb.ToString() : null;
                // The base is returned even when the path can't be read; the path is then null.
                return ((ulong)modules[0], path);
            }
        }

        return (0, null);
    }

    /// <summary>Re-locate the main module if it wasn't available when the process was opened.</summary>
    public bool RefreshMainModule()
    {
        // Once found, the base is kept; only a zero base is retried, e.g. when the process was
        // still loading.
        if (MainModuleBase != 0)
        {
            return true;
        }

        (MainModuleBase, MainModulePath) = FindMainModule(_handle);
        return MainModuleBase != 0;
    }

    public bool TryRead(ulong address, Span<byte> buffer)
    {
        if (address == 0)
        {
            return false;
        }

        unsafe
        {
            // Pinning the span gives the native call a fixed buffer; an empty span pins a null
            // pointer.
            fixed (byte* ptr = &buffer.GetPinnableReference())
            {
                return ReadProcessMemory(_handle, (IntPtr)address, (IntPtr)ptr, buffer.Length, out var read)
                       && read == buffer.Length;
            }
        }
    }

    public bool TryReadUInt32(ulong address, out uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        var ok = TryRead(address, buffer);
        value = ok ? BitConverter.ToUInt32(buffer) : 0;
        return ok;
    }

    public bool TryReadInt32(ulong address, out int value)
    {
        var ok = TryReadUInt32(address, out var raw);
        // Reinterprets the raw bits, so 0xFFFFFFFF reads as -1.
        value = unchecked((int)raw);
        return ok;
    }

    public bool TryReadInt16(ulong address, out short value)
    {
        Span<byte> buffer = stackalloc byte[2];
        var ok = TryRead(address, buffer);
        value = ok ? BitConverter.ToInt16(buffer) : (short)0;
        return ok;
    }

    public bool TryReadByte(ulong address, out byte value)
    {
        Span<byte> buffer = stackalloc byte[1];
        var ok = TryRead(address, buffer);
        value = ok ? buffer[0] : (byte)0;
        return ok;
    }

    public bool TryReadFloat(ulong address, out float value)
    {
        var ok = TryReadUInt32(address, out var raw);
        value = ok ? BitConverter.UInt32BitsToSingle(raw) : 0;
        return ok;
    }

    /// <summary>Reads a zero-terminated ASCII string up to <paramref name="maxLength"/> bytes.</summary>
    public string? TryReadAscii(ulong address, int maxLength)
    {
        // The buffer is on the stack, so maxLength must stay small; it also has to be readable in
        // full, or null is returned even if the string is shorter.
        Span<byte> buffer = stackalloc byte[maxLength];
        if (!TryRead(address, buffer))
        {
            return null;
        }

        var length = buffer.IndexOf((byte)0);
        if (length < 0)
        {
            length = maxLength;
        }

        return Encoding.ASCII.GetString(buffer[..length]);
    }

    /// <summary>
    /// Identify the executable by its PE header: (link timestamp, SizeOfImage).
    /// Those two fields differ between game builds and survive relocation, so they make a
    /// version fingerprint without needing to parse version strings.
    /// </summary>
    public bool TryReadPeHeader(out uint timeDateStamp, out uint sizeOfImage)
    {
        timeDateStamp = sizeOfImage = 0;
        if (MainModuleBase == 0
            || !TryReadUInt32(MainModuleBase + 0x3C, out var e_lfanew)
            || e_lfanew > 0x1000)
        {
            return false;
        }

        var ntHeaders = MainModuleBase + e_lfanew;
        if (!TryReadUInt32(ntHeaders, out var signature) || signature != 0x00004550) // "PE\0\0"
        {
            return false;
        }

        // IMAGE_FILE_HEADER begins right after the 4-byte signature:
        // Machine(2) NumberOfSections(2) TimeDateStamp(4) ...
        // SizeOfImage is 0x38 into IMAGE_OPTIONAL_HEADER32, which follows the 4-byte signature
        // and the 20-byte file header.
        return TryReadUInt32(ntHeaders + 8, out timeDateStamp)
               && TryReadUInt32(ntHeaders + 4 + 20 + 0x38, out sizeOfImage);
    }

    // --- P/Invoke ---------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, IntPtr baseAddress,
        IntPtr buffer, nint size, out nint bytesRead);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumProcessModulesEx(SafeProcessHandle process, [Out] IntPtr[] modules,
        uint cb, out uint needed, uint filterFlag);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleFileNameEx(SafeProcessHandle process, IntPtr module,
        StringBuilder fileName, uint size);

    public void Dispose() => _handle.Dispose();
}
