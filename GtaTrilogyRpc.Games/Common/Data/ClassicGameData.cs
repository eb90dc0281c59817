using GtaTrilogyRpc.Core.Diagnostics;

namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// The GXT-derived lookup data of one classic game: localized text, named zones, vehicle
/// names and mission titles. Each part degrades to null instead of failing the load.
/// </summary>
public sealed class ClassicGameData
{
    public ClassicGxt? Text { get; private init; }
    public ClassicZoneMap? Zones { get; private init; }
    public IdeVehicleNames? Vehicles { get; private init; }
    public ClassicMissionIndex? Missions { get; private init; }

    public static ClassicGameData Load(string gameDirectory, ClassicGameSpec spec)
    {
        var game = spec.Game.ToString();
        // If no GXT file is found, the FileNotFoundException is an IOException, so TryLoad turns
        // it into a null Text and the three dependent parts are skipped.
        var text = TryLoad(game, "GXT text", () =>
        {
            var path = GxtLocator.Find(Path.Combine(gameDirectory, "TEXT"))
                ?? throw new FileNotFoundException("No .gxt text file found",
                    Path.Combine(gameDirectory, "TEXT"));
            return ClassicGxt.Load(path);
        });
        // The later loaders share this closure over the loaded table, so they all resolve keys
        // against the same cleaned text.
        string? Lookup(string key) => text?.Get(key);

        var data = new ClassicGameData
        {
            Text = text,
            Zones = text == null ? null : TryLoad(game, "zones", () =>
                new ClassicZoneMap(
                    ClassicZoneMap.ParseZon(
                        File.ReadAllLines(Path.Combine(gameDirectory, spec.ZoneFile))),
                    Lookup, spec.RegionZones, spec.FallbackRegionKey)),
            Vehicles = text == null ? null : TryLoad(game, "vehicle names", () =>
                IdeVehicleNames.Load(Path.Combine(gameDirectory, "data", "default.ide"), Lookup)),
            Missions = text == null ? null : TryLoad(game, "mission titles", () =>
                ClassicMissionIndex.Load(Path.Combine(gameDirectory, "data", "main.scm"),
                    Lookup, spec.SupplementalMissionTitles, ZoneNames(gameDirectory))),
        };
        // The mission figure counts only scripts that got at least one title section, not every
        // entry in the mission table.
        Log.Info($"{game} data from {gameDirectory}: {text?.Count ?? 0} text entries, " +
                 $"{data.Zones?.ZoneCount ?? 0} named zones, {data.Vehicles?.Count ?? 0} vehicles, " +
                 $"{data.Missions?.Missions.Count(m => m.Sections.Count > 0) ?? 0} titled mission scripts");
        return data;
    }

    /// <summary>Names of every zone in the game's data/*.zon files, compared case-insensitively.</summary>
    private static HashSet<string> ZoneNames(string gameDirectory)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var data = Path.Combine(gameDirectory, "data");
        // Without a data folder the set is empty, so no GXT key is excluded from mission titles.
        if (!Directory.Exists(data)) return names;
        foreach (var file in Directory.EnumerateFiles(data, "*.zon"))
        {
            try
            {
                names.UnionWith(ClassicZoneMap.ParseZon(File.ReadAllLines(file))
                                              .Select(z => z.Name));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable .zon file is skipped, so the remaining files still contribute
                // their names.
                Log.Warn("Could not read " + file, ex);
            }
        }
        return names;
    }

    /// <summary>
    /// Only the listed exception types become null plus a warning. Any other exception propagates
    /// out of Load.
    /// </summary>
    private static T? TryLoad<T>(string game, string what, Func<T> load) where T : class
    {
        try
        {
            return load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                          InvalidDataException or ArgumentException or
                                          IndexOutOfRangeException)
        {
            Log.Warn($"{game} {what} unavailable", ex);
            return null;
        }
    }
}
