namespace GtaTrilogyRpc.Core.Config;

// Where user configuration and runtime files live.
public static class AppPaths
{
    // %APPDATA%\GTA Trilogy RPC
    public static string ConfigDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GTA Trilogy RPC");

    public static string ConfigFile { get; } = Path.Combine(ConfigDirectory, "config.json");

    // %LOCALAPPDATA%\GTA Trilogy RPC\logs\app.log (log rotation is handled by the logger itself)
    public static string LogFile { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GTA Trilogy RPC", "logs", "app.log");
}
