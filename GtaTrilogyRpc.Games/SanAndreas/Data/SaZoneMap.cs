/*
 * Reads zone boxes from zone-definition text and maps a world coordinate to a region name and a
 * district name. ParseZon turns each data line between zone and end into an axis-aligned box. The
 * constructor splits these boxes by the RegionZones names, keeping regions in file order and
 * sorting districts by ascending floor area. Locate takes the first region and the smallest
 * district that contain the point, and turns their keys into text through the supplied lookup.
 */
using System.Globalization;

namespace GtaTrilogyRpc.Games.SanAndreas.Data;

public sealed record SaZone(
    string Name,
    float MinX, float MinY, float MinZ,
    float MaxX, float MaxY, float MaxZ,
    int Level,
    string GxtKey)
{
    /// <summary>
    /// Bounds are inclusive, so a point on a shared edge lies in both boxes.
    /// </summary>
    public bool Contains(float x, float y, float z)
        => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;

    /// <summary>
    /// Only floor area counts when ranking districts; height is ignored. Example: a 10 by 20 box
    /// gives 200.
    /// </summary>
    public float Area => (MaxX - MinX) * (MaxY - MinY);
}

public sealed record SaLocation(string? Region, string? District);

public sealed class SaZoneMap
{
    // Zones treated as regions; every other zone is a district.
    private static readonly HashSet<string> RegionZones = new(StringComparer.OrdinalIgnoreCase)
    {
        "LA", "SF", "VE", "RED", "FLINTC", "WHET", "ROBAD", "BONE",
    };

    private readonly List<SaZone> _regions;
    private readonly List<SaZone> _districts;
    private readonly Func<string, string?> _text;

    public int ZoneCount => _regions.Count + _districts.Count;

    private SaZoneMap(List<SaZone> zones, Func<string, string?> text)
    {
        _regions = zones.Where(z => RegionZones.Contains(z.Name)).ToList();

        // Innermost wins when districts overlap; smaller boxes are the finer
        // division of the same point
        _districts = zones.Where(z => !RegionZones.Contains(z.Name))
            .OrderBy(z => z.Area).ToList();
        // Text is looked up on each Locate call rather than stored here.
        _text = text;
    }

    public static SaZoneMap Load(string infoZonPath, Func<string, string?> text)
        => new(ParseZon(File.ReadAllLines(infoZonPath)), text);

    internal static SaZoneMap FromZones(List<SaZone> zones, Func<string, string?> text)
        => new(zones, text);

    public static List<SaZone> ParseZon(IEnumerable<string> lines)
    {
        var zones = new List<SaZone>();
        bool inZone = false;

        foreach (var raw in lines)
        {
            // Anything after # is a comment; blank lines and lines outside a zone/end pair are
            // ignored.
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            if (line.Equals("zone", StringComparison.OrdinalIgnoreCase)) { inZone = true; continue; }
            if (line.Equals("end", StringComparison.OrdinalIgnoreCase)) { inZone = false; continue; }
            if (!inZone) continue;

            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            // Lines with fewer than ten fields, or with an unparseable number, are skipped
            // silently. Field 0 is the name, fields 2 to 7 are two opposite corners, field 8 is
            // the level and field 9 is the text key.
            if (parts.Length < 10) continue;
            if (!TryF(parts[2], out var ax) || !TryF(parts[3], out var ay) || !TryF(parts[4], out var az)
                || !TryF(parts[5], out var bx) || !TryF(parts[6], out var by) || !TryF(parts[7], out var bz)
                || !int.TryParse(parts[8], CultureInfo.InvariantCulture, out var level))
                continue;

            // Taking the min and max per axis makes corner order irrelevant: corners (5,0,0) and
            // (1,3,2) give min (1,0,0) and max (5,3,2).
            zones.Add(new SaZone(parts[0],
                Math.Min(ax, bx), Math.Min(ay, by), Math.Min(az, bz),
                Math.Max(ax, bx), Math.Max(ay, by), Math.Max(az, bz),
                level, parts[9]));
        }
        return zones;
    }

    /// <summary>
    /// The invariant culture makes the dot the decimal separator whatever the system locale.
    /// </summary>
    private static bool TryF(string s, out float v)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    public SaLocation? Locate(float x, float y, float z)
    {
        var region = _regions.FirstOrDefault(r => r.Contains(x, y, z));
        // Because districts are sorted by area, this picks the smallest containing box; the stable
        // sort keeps file order among equal areas.
        var district = _districts.FirstOrDefault(d => d.Contains(x, y, z));
        var regionText = region != null ? _text(region.GxtKey) : null;
        var districtText = district != null ? _text(district.GxtKey) : null;
        // The result is never null; either part is null when no zone contains the point or the
        // lookup has no text for its key.
        return new SaLocation(regionText, districtText);
    }
}
