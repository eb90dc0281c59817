/*
 * Loads and saves the app's JSON settings file. Load creates and writes a default file on first
 * run, and falls back to in-memory defaults when the file cannot be read or parsed, storing a
 * user-facing message in LastLoadError. It also rewrites the file when normalization or a legacy
 * key calls for it. Save writes a temporary file and then moves it over the target, and TrySave
 * wraps Save so that write failures are logged rather than thrown. LastLoadError and
 * LastLoadCreatedFile are reset at the start of every Load, so they describe only the most recent
 * call.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Core.Config;

public static class ConfigStore
{
    /// <summary>
    /// Shared by Load and Save. A null DictionaryKeyPolicy leaves the Games keys as enum names such
    /// as "SanAndreas" instead of camel-casing them, and the enum converter writes enum values as
    /// names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DictionaryKeyPolicy = null,
        ReadCommentHandling = JsonCommentHandling.Skip, // the config may be hand-edited with // comments
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // The problem the last Load() call hit, or null when the file was missing or parsed cleanly.
    public static string? LastLoadError { get; private set; }

    // True when the last Load() call wrote a default config that didn't exist yet (first launch).
    public static bool LastLoadCreatedFile { get; private set; }

    public static AppConfig Load(string path)
    {
        // Both status properties are reset first, so a clean load clears an error left by an
        // earlier call.
        LastLoadError = null;
        LastLoadCreatedFile = false;
        AppConfig config;
        bool droppedLegacyRegionImages;
        try
        {
            if (!File.Exists(path))
            {
                var created = new AppConfig();
                // The default is normalized before it is written, so the new file already holds
                // the per-game entries and images.
                created.Normalize();
                TrySave(path, created, "Created default configuration");
                LastLoadCreatedFile = true;
                return created;
            }

            string json = File.ReadAllText(path);
            // A file containing only the JSON literal null deserializes to null, which is treated
            // like an empty config.
            config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
            // AppConfig has no property for this key, so the key is detected in the raw text;
            // serializing the config again writes the file without it.
            droppedLegacyRegionImages = json.Contains("\"regionImages\"", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LastLoadError = ex is JsonException jx
                ? $"config.json has an error{(jx.LineNumber is { } line ? $" near line {line + 1}" : "")}: {jx.Message}"
                : "config.json could not be read: " + ex.Message;
            Diagnostics.Log.Error("Could not read configuration " + path + "; using defaults for this session (the file is not changed)", ex);
            var fallback = new AppConfig();
            fallback.Normalize();
            return fallback;
        }

        // Normalize reports a change only when it replaces a legacy "logo" image. Clamping alone,
        // such as PollIntervalMs 50 becoming 250, stays in memory and does not rewrite the file.
        if (
            config.Normalize()
            | droppedLegacyRegionImages // removed setting would otherwise linger in the user's config file forever
        )
            TrySave(path, config, "Updated configuration to the current format");
        return config;
    }

    public static void Save(string path, AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON goes to a sibling file first and is then moved over the target, so a failed
        // write leaves the existing config.json as it was.
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(config, JsonOptions));
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Errors while removing a leftover temporary file are swallowed so they cannot hide
            // the exception from the write.
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Only I/O and access errors are caught; anything else propagates to the caller.
    /// </summary>
    private static void TrySave(string path, AppConfig config, string what)
    {
        try
        {
            Save(path, config);
            Diagnostics.Log.Info(what + ": " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log.Warn(what + " could not be written to " + path + "; continuing with the settings in memory", ex);
        }
    }
}
