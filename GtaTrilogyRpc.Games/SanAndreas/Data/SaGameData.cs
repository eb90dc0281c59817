/*
 * Loads the text table from a game directory and, only if that succeeds, the zone map, vehicle
 * names and mission titles, which resolve names through its lookup. Every load runs through
 * TryLoad, so a failed part is logged and left null while the others still load, and a summary of
 * the counts is logged last.
 */
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Games.Common.Data;

namespace GtaTrilogyRpc.Games.SanAndreas.Data;

public sealed class SaGameData
{
    public SaGxt? Text { get; private init; }
    public SaZoneMap? Zones { get; private init; }
    public IdeVehicleNames? Vehicles { get; private init; }
    public SaMissionIndex? Missions { get; private init; }

    public static SaGameData Load(string gameDirectory)
    {
        // A null from GxtLocator.Find becomes FileNotFoundException, which is an IOException, so a
        // missing text file ends as a warning and a null Text.
        var gxt = TryLoad("GXT text", () => SaGxt.Load(GxtLocator.Find(Path.Combine(gameDirectory, "text")) ??
                                      throw new FileNotFoundException("No .gxt text file found", Path.Combine(gameDirectory, "text"))));
        Func<string, string?> text = key => gxt?.Get(key);

        var data = new SaGameData
        {
            Text = gxt,
            Zones = gxt == null ? null : TryLoad("zones",
                () => SaZoneMap.Load(Path.Combine(gameDirectory, "data", "info.zon"), text)),
            Vehicles = gxt == null ? null : TryLoad("vehicle names",
                () => IdeVehicleNames.Load(Path.Combine(gameDirectory, "data", "vehicles.ide"), text)),
            Missions = gxt == null ? null : TryLoad("mission titles",
                () => SaMissionIndex.Load(Path.Combine(gameDirectory, "data", "script", "main.scm"), text)),
        };
        Log.Info($"San Andreas data from {gameDirectory}: {gxt?.Count ?? 0} text entries, " +
                 $"{data.Zones?.ZoneCount ?? 0} zones, {data.Vehicles?.Count ?? 0} vehicles, " +
                 $"{data.Missions?.Missions.Count(m => m.Title != null) ?? 0} mission titles");
        return data;
    }

    private static T? TryLoad<T>(string what, Func<T> load) where T : class
    {
        // Other exception types propagate out of Load; out-of-range span reads raise
        // ArgumentOutOfRangeException, a subclass of ArgumentException, so they land here.
        try
        {
            return load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            Log.Warn($"San Andreas {what} unavailable", ex);
            return null;
        }
    }
}
