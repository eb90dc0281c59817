using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Core.Presence;

/// <summary>
/// Turns a game snapshot into a Discord activity.
///
/// Discord shows up to three lines: the header ("Playing a Game"), then <c>details</c> and
/// <c>state</c>. The details keep to a short label (plus the mission name when known) and the
/// location goes on the second line.
/// </summary>
public static class PresenceFormatter
{
    // Discord silently drops fields shorter than 2 chars and truncates longer ones.
    private const int MaxFieldLength = 128;

    public static DiscordActivity Format(GameSnapshot s, string gameDisplayName, string gameShortName,
        PresenceOptions options, AssetConfig assets)
    {
        // The game's shortened name keeps the details line compact: "GTA: VC · Free roam".
        var details = $"{gameShortName} · {Details(s, options)}";
        var state = State(s, options);

        var largeText = gameDisplayName;
        // An unsupported version takes the place of the completion text, which is not shown then.
        if (!s.VersionSupported)
        {
            largeText += " · this game version is not supported for detailed presence";
        }
        else if (options.ShowCompletion && s.Completion is { } completion)
        {
            largeText += " · " + FormatPercent(completion.Percent) + " complete";
        }

        return new DiscordActivity
        {
            Details = Clamp(details),
            State = Clamp(state),
            Timestamps = options.ShowElapsedTime && s.SessionStart is { } start
                ? new ActivityTimestamps { Start = start.ToUnixTimeMilliseconds() }
                : null,
            Assets = new ActivityAssets
            {
                LargeImage = NullIfEmpty(assets.LargeImage),
                LargeText = Clamp(largeText),
            },
        };
    }

    // What the player is doing, phrased as a short label ("Free roam").
    internal static string Details(GameSnapshot s, PresenceOptions o)
    {
        // Falls back to a generic line when mission titles are turned off or the title is unknown.
        string? MissionLine() => o.ShowMission && s.MissionTitle is { } mission
            ? "Mission: " + mission
            : "On a mission";

        return s.Mode switch
        {
            GameMode.StartingUp => "Starting the game",
            GameMode.MainMenu => "In the main menu",
            GameMode.Loading => "Loading",
            GameMode.Paused => "Paused",
            GameMode.Wasted => "Wasted",
            GameMode.Busted => "Busted",
            GameMode.Cutscene => s.Activity == PlayerActivity.Mission ? MissionLine() : "Watching a cutscene",
            GameMode.Playing => s.Activity switch
            {
                PlayerActivity.FreeRoam => "Free roam",
                PlayerActivity.Mission => MissionLine(),
                _ => "Story Mode",
            },
            _ => "In game",
        };
    }

    // Context shown on the second line: the location and the vehicle.
    internal static string? State(GameSnapshot s, PresenceOptions o)
    {
        // A mission cutscene shows what is going on instead of the location.
        if (s.Mode == GameMode.Cutscene && s.Activity == PlayerActivity.Mission)
        {
            return "Watching a cutscene";
        }

        // Menus, loading and pause have no second line; modes not listed here return null.
        if (s.Mode is not (GameMode.Playing or GameMode.Cutscene or GameMode.Wasted or GameMode.Busted))
        {
            return null;
        }

        var lines = new List<string>(2);

        if (o.ShowLocation)
        {
            if (s.Indoors)
            {
                lines.Add(s.Region is null ? "Indoors" : "Indoors, " + s.Region);
            }
            else if (s.Region is not null)
            {
                // District + city when we know both ("Emerald Isle, Vice City"), otherwise just the city.
                lines.Add(o.ShowDistrict && s.District is not null && s.District != s.Region
                    ? s.District + ", " + s.Region
                    : s.Region);
            }
        }

        // The vehicle is left out while paused, and labelled when there is no location before it.
        if (o.ShowVehicle && s.Vehicle is not null && s.Mode != GameMode.Paused)
        {
            lines.Add(lines.Count == 0 ? "Vehicle: " + s.Vehicle : s.Vehicle);
        }

        return lines.Count == 0 ? null : string.Join(" · ", lines);
    }

    // "48.2%" — one decimal, truncated.
    public static string FormatPercent(double percent) =>
        (Math.Floor(Math.Clamp(percent, 0, 100) * 10) / 10).ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture) + "%";

    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    internal static string? Clamp(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        s = s.Trim();
        if (s.Length > MaxFieldLength)
        {
            // The result is exactly 128 characters: 127 kept plus the ellipsis.
            s = s[..(MaxFieldLength - 1)] + "…";
        }

        // A single character is padded with a space so Discord does not drop the field.
        return s.Length < 2 ? s + " " : s;
    }
}
