/*
 * Identifies which known San Andreas executable a process runs and supplies its address set.
 * Detect checks the PE time date stamp first, then, only for a module loaded at V10US's preferred
 * base, fixed code and data words; it returns the matching static SaVersion or null, and
 * DescribeUnknown formats details to report for an unrecognised executable.
 */
using GtaTrilogyRpc.Core.Memory;

namespace GtaTrilogyRpc.Games.SanAndreas;

public static class SaVersions
{
    private const uint SteamNewR2TimeDateStamp = 0x547CD2E9;

    public static SaVersion? Detect(ProcessMemory memory)
    {
        // A matching PE timestamp alone decides SteamNewR2, before any base address check.
        if (memory.TryReadPeHeader(out var timeDateStamp, out _) && timeDateStamp == SteamNewR2TimeDateStamp)
        {
            return SteamNewR2;
        }

        // The fixed addresses read below are only meaningful with the module at 0x400000, so any
        // other base falls through to null.
        if (memory.MainModuleBase == V10US.PreferredBase)
        {
            if (memory.TryReadUInt32(0x401000, out var opcodeHead) &&
                (opcodeHead == 0x16197BE9 || opcodeHead == 0x53EC8B55))
            {
                return V10US;
            }

            // Second chance for V10US when the word at 0x401000 matches neither constant or cannot
            // be read.
            if (memory.TryReadUInt32(0x82457C, out var marker) && marker == 0x94BF)
            {
                return V10US;
            }
        }

        return null;
    }

    /// <summary>
    /// A summary of an executable we have no address set for: its file name, file size and
    /// PE time date stamp.
    /// </summary>
    public static string DescribeUnknown(ProcessMemory memory)
    {
        var path = memory.MainModulePath;
        // Size is -1 when the path is null or no file exists there.
        var size = path != null && File.Exists(path) ? new FileInfo(path).Length : -1;
        // The success flag is ignored, so on failure the timestamp shows whatever TryReadPeHeader
        // assigned to its out value.
        memory.TryReadPeHeader(out var timeDateStamp, out _);
        // Path.GetFileName returns null for a null path, which the interpolation prints as empty.
        return $"{Path.GetFileName(path)} ({size} bytes, PE timestamp 0x{timeDateStamp:X8})";
    }

    /// <summary>
    /// The Steam 2014 executable, recognised by its PE timestamp.
    /// </summary>
    public static readonly SaVersion SteamNewR2 = new()
    {
        Name = "Steam 2014 (newsteam r2)",
        VerifiedByProject = true,
        GameState = new GlobalVariable("gGameState", 0xD19020, 0x77D260),
        MenuActive = new GlobalVariable("FrontEndMenuManager.m_bMenuActive", 0xC33994, 0x464DC7),
        LoadingScreenActive = new GlobalVariable("CLoadingScreen::m_bActive", 0xC36428, 0x59CBD5),
        CutsceneRunning = new GlobalVariable("CCutsceneMgr::ms_running", 0xBD6F3D, 0x422331),
        Players = new GlobalVariable("CWorld::Players", 0xC100D0, 0x443EFE),
        ScriptSpace = new GlobalVariable("CTheScripts::ScriptSpace", 0xAC12D0, 0x46DD38),
        OnAMissionFlag = new GlobalVariable("CTheScripts::OnAMissionFlag", 0xABF01C, 0x469DE1),
        ActiveScripts = new GlobalVariable("CTheScripts::pActiveScripts", 0xB02D98, 0x469D6F),
        StatsFloat = new GlobalVariable("CStats::StatTypesFloat", 0xC0C5A8, 0x56F8E9),
    };

    /// <summary>
    /// The original 1.0 US executable.
    /// </summary>
    public static readonly SaVersion V10US = new()
    {
        Name = "1.0 US",
        VerifiedByProject = false,
        GameState = new GlobalVariable("gGameState", 0xC8D4C0, null),
        MenuActive = new GlobalVariable("FrontEndMenuManager.m_bMenuActive", 0xBA67A4, null),
        LoadingScreenActive = new GlobalVariable("CLoadingScreen::m_bActive", 0xBAB318, null),
        CutsceneRunning = new GlobalVariable("CCutsceneMgr::ms_running", 0xB5F851, null),
        Players = new GlobalVariable("CWorld::Players", 0xB7CD98, null),
        ScriptSpace = new GlobalVariable("CTheScripts::ScriptSpace", 0xA49960, null),
        OnAMissionFlag = new GlobalVariable("CTheScripts::OnAMissionFlag", 0xA476AC, null),
        ActiveScripts = new GlobalVariable("CTheScripts::pActiveScripts", 0xA8B42C, null),
        StatsFloat = new GlobalVariable("CStats::StatTypesFloat", 0xB79380, null),
    };
}
