using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Core.Config;

// User-editable settings.
public sealed class AppConfig
{
    // The Discord Application the presence is published under by default.
    public const string DefaultDiscordApplicationId = "000000000000000000";
    /// <summary>
    /// A single asset key once shared by every game; Normalize turns it into the per-game key.
    /// </summary>
    private const string LegacySharedLargeImage = "logo";

    // The default large-image asset key for each game.
    public static string DefaultLargeImage(GameId id) => id switch
    {
        GameId.SanAndreas => "sa_logo",
        GameId.ViceCity => "vc_logo",
        GameId.Gta3 => "gta3_logo",
        _ => "",
    };

    // How often the presence mapping re-reads the game's memory (milliseconds).
    public int PollIntervalMs { get; set; } = 1000;

    // How often the background loop looks for a running game when none is currently attached (milliseconds).
    public int ProcessScanIntervalMs { get; set; } = 4000;

    public LogLevel LogLevel { get; set; } = LogLevel.Info;

    public PresenceOptions Presence { get; set; } = new();

    // Keys are GameId.ToString() ("SanAndreas", "ViceCity", "Gta3"). Every GameId is present after Normalize();
    // a hand-edited file can omit games entirely.
    public Dictionary<GameId, GameConfig> Games { get; set; } = new()
    {
        [GameId.SanAndreas] = new() { Assets = new() { LargeImage = DefaultLargeImage(GameId.SanAndreas) } },
        [GameId.ViceCity] = new() { Assets = new() { LargeImage = DefaultLargeImage(GameId.ViceCity) } },
        [GameId.Gta3] = new() { Assets = new() { LargeImage = DefaultLargeImage(GameId.Gta3) } },
    };

    /// <summary>
    /// Adds a default entry for a missing game, so calling it changes Games.
    /// </summary>
    public GameConfig For(GameId id) =>
        Games.TryGetValue(id, out var c) ? c : (Games[id] = new GameConfig { Assets = new() { LargeImage = DefaultLargeImage(id) } });

    // Clamps obviously-invalid values and guarantees every GameId has a config entry. Returns true when it
    // changed something the user would want written back to disk.
    public bool Normalize()
    {
        // Example: 50 becomes 250 and 60000 becomes 10000. Clamping alone does not mark the config
        // as changed.
        PollIntervalMs = Math.Clamp(PollIntervalMs, 250, 10_000);
        ProcessScanIntervalMs = Math.Clamp(ProcessScanIntervalMs, 1000, 60_000);
        Presence ??= new PresenceOptions();
        Games ??= new Dictionary<GameId, GameConfig>();
        bool changed = false;
        foreach (GameId id in Enum.GetValues<GameId>())
        {
            var game = For(id);
            // An invalid ID is only warned about and left in the file; EffectiveApplicationId
            // supplies the default when the presence is sent.
            if (!GameConfig.IsValidApplicationId(game.DiscordApplicationId))
                Diagnostics.Log.Warn($"games.{id}.discordApplicationId \"{game.DiscordApplicationId}\" is not a valid Discord application ID; using the built-in default.");

            // A null Assets (for example "assets": null in the file) gets the game's own default
            // image.
            var assets = game.Assets ??= new() { LargeImage = DefaultLargeImage(id) };
            if (string.Equals(assets.LargeImage, LegacySharedLargeImage, StringComparison.OrdinalIgnoreCase))
            {
                assets.LargeImage = DefaultLargeImage(id);
                changed = true;
            }
        }
        return changed;
    }
}

// Which details appear in the Discord activity card.
public sealed class PresenceOptions
{
    public bool ShowLocation { get; set; } = true;
    public bool ShowDistrict { get; set; } = true;
    public bool ShowMission { get; set; } = true;
    public bool ShowVehicle { get; set; } = true;
    public bool ShowCompletion { get; set; } = true;
    public bool ShowElapsedTime { get; set; } = true;
}

public sealed class GameConfig
{
    // When false, the app ignores this game.
    public bool Enabled { get; set; } = true;

    // The Discord Application ID the presence is published under for this game.
    public string DiscordApplicationId { get; set; } = AppConfig.DefaultDiscordApplicationId;

    public AssetConfig Assets { get; set; } = new();

    // Optional folder that holds this game's user files. Empty = the default location.
    public string? UserFilesDirectory { get; set; }

    // Which completion source is used for this game.
    public CompletionSourcePreference CompletionSource { get; set; } = CompletionSourcePreference.Auto;

    // The Application ID actually used, falling back to the default one when the configured value is
    // empty or malformed.
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveApplicationId =>
        IsValidApplicationId(DiscordApplicationId) ? DiscordApplicationId.Trim() : AppConfig.DefaultDiscordApplicationId;

    public static bool IsValidApplicationId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.Trim() is { Length: >= 15 and <= 21 } t && t.All(char.IsAsciiDigit);
}

// Discord large-image asset keys (uploaded in the Discord application's Art Assets).
public sealed class AssetConfig
{
    /// <summary>
    /// Matches the shared legacy key, so an Assets object created without an explicit image is
    /// rewritten by Normalize.
    /// </summary>
    public string LargeImage { get; set; } = "logo";
}
