/*
 * Writes timestamped, level-tagged lines to the console, a file, or both, after dropping messages
 * below MinimumLevel. Configure chooses the destinations, and Write builds each line outside the
 * lock. Under Gate, Write then echoes the line to the console, rotates the file once it reaches 1
 * MiB, and appends to it. Rotation keeps the current file plus up to three numbered older ones.
 * File I/O and access errors are swallowed so that logging cannot throw them into callers.
 */
using System.Text;

namespace GtaTrilogyRpc.Core.Diagnostics;

/// <summary>
/// Declaration order matters because Write compares levels numerically, with Debug lowest and Error
/// highest.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

// Small, dependency-free file logger. The app is a background tray utility, so we prefer plain files in
// %LOCALAPPDATA%\GTA Trilogy RPC\logs over a logging framework.
public static class Log
{
    private const long MaxFileBytes = 1024 * 1024;
    private const int KeptFiles = 3;

    /// <summary>
    /// Serializes Configure with the console echo, rotation and append of each line, so lines from
    /// different threads are not interleaved mid-write.
    /// </summary>
    private static readonly object Gate = new();

    private static string? _filePath;
    private static bool _console;

    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    public static string? FilePath => _filePath;

    // A null filePath disables file logging; the log file's parent directory is created here.
    public static void Configure(string? filePath, bool console, LogLevel minimumLevel)
    {
        lock (Gate)
        {
            _filePath = filePath;
            _console = console;
            MinimumLevel = minimumLevel;
            if (filePath is null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _filePath = null; // go console-only rather than fail to start
            }
        }
    }

    public static void Debug(string message) => Write(LogLevel.Debug, message, null);

    public static void Info(string message) => Write(LogLevel.Info, message, null);

    public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);

    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    private static void Write(LogLevel level, string message, Exception? ex)
    {
        // With the default Info threshold, Debug messages return here before any formatting is
        // done.
        if (level < MinimumLevel)
            return;

        var sb = new StringBuilder();
        // The timestamp uses local time with milliseconds.
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ');
        sb.Append(
                level switch
                {
                    LogLevel.Debug => "DBG",
                    LogLevel.Info => "INF",
                    LogLevel.Warning => "WRN",
                    _ => "ERR",
                }
            )
            .Append(' ')
            .Append(message);
        if (ex is not null)
            sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        var line = sb.ToString();

        lock (Gate)
        {
            if (_console)
                Console.WriteLine(line);
            if (_filePath is null)
                return;
            try
            {
                // The size check runs before every append, so a file can pass 1 MiB by at most one
                // line before the next write rotates it.
                RotateIfNeeded(_filePath);
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Logging must never take the app down.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// With KeptFiles 3, the loop moves app.log.2 to app.log.3, then app.log.1 to app.log.2, and
    /// finally app.log becomes app.log.1. Whatever was in app.log.3 is overwritten.
    /// </summary>
    private static void RotateIfNeeded(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < MaxFileBytes)
            return;
        for (int i = KeptFiles - 1; i >= 1; i--)
        {
            string older = $"{path}.{i}";
            if (File.Exists(older))
                File.Move(older, $"{path}.{i + 1}", overwrite: true);
        }
        File.Move(path, path + ".1", overwrite: true);
    }
}
