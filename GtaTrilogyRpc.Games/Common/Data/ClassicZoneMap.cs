/*
 * Parses zone definition lines into axis-aligned boxes and answers which named region and district
 * contain a given point. ParseZon reads only the lines between "zone" and "end" markers. The
 * constructor splits the zones into regions, whose names appear in regionZones compared
 * case-insensitively, and districts, which have type 0 or 1 and non-blank display text. Each list
 * is sorted by ascending XY area. Locate takes the first containing zone from each list, so the
 * smallest footprint wins, and turns its name into text through the lookup delegate.
 */
using System.Globalization;

namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// One named box zone parsed from a <c>.zon</c> file.
/// </summary>
public sealed record ClassicZone(
    string Name,
    int Type,
    float MinX, float MinY, float MinZ,
    float MaxX, float MaxY, float MaxZ,
    int Level)
{
    /// <summary>
    /// Bounds are inclusive on every axis, so a point on a shared face counts as inside both zones.
    /// </summary>
    public bool Contains(float x, float y, float z) =>
        x >= MinX && x <= MaxX &&
        y >= MinY && y <= MaxY &&
        z >= MinZ && z <= MaxZ;

    /// <summary>
    /// Z is ignored here, so this is only the XY footprint used for ordering; for example, min
    /// (0,0) and max (10,5) give 50.
    /// </summary>
    public float Area => (MaxX - MinX) * (MaxY - MinY);
}

public sealed record ClassicLocation(string? Region, string? District);

public sealed class ClassicZoneMap
{
    /// <summary>
    /// Zone types whose names are used as districts.
    /// </summary>
    private static readonly HashSet<int> NamedTypes = [0, 1];

    private readonly List<ClassicZone> _regions;
    private readonly List<ClassicZone> _districts;
    private readonly string? _fallbackRegionKey;
    private readonly Func<string, string?> _text;

    public int ZoneCount => _regions.Count + _districts.Count;

    public ClassicZoneMap(
        IEnumerable<ClassicZone> zones,
        Func<string, string?> text,
        IEnumerable<string> regionZones,
        string? fallbackRegionKey = null)
    {
        var all = zones.ToList();
        var regionNames = new HashSet<string>(regionZones, StringComparer.OrdinalIgnoreCase);

        _regions = all
            .Where(z => regionNames.Contains(z.Name))
            .OrderBy(z => z.Area)
            .ToList();

        // Zones overlap; sorting by area makes the smallest one under the
        // point win.
        _districts = all
            .Where(z => !regionNames.Contains(z.Name) && NamedTypes.Contains(z.Type))
            .Where(z => !string.IsNullOrWhiteSpace(text(z.Name)))
            .OrderBy(z => z.Area)
            .ToList();

        _fallbackRegionKey = fallbackRegionKey;
        _text = text;
    }

    public static List<ClassicZone> ParseZon(IEnumerable<string> lines)
    {
        var result = new List<ClassicZone>();
        // Data lines outside a zone...end block are ignored.
        bool inZone = false;

        foreach (string raw in lines)
        {
            // Everything after the first '#' is dropped, so "a, 0 # note" becomes "a, 0".
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0)
                continue;

            if (line.Equals("zone", StringComparison.OrdinalIgnoreCase))
            {
                inZone = true;
                continue;
            }
            if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                inZone = false;
                continue;
            }
            if (!inZone)
                continue;

            var items = line.Split(',', StringSplitOptions.TrimEntries);
            // Lines with fewer than nine fields are skipped, and any fields after the ninth are
            // ignored.
            if (items.Length < 9)
                continue;

            // If any field fails to parse, the whole line is skipped without an error.
            if (!int.TryParse(items[1], out int type) ||
                !TryF(items[2], out float x1) || !TryF(items[3], out float y1) || !TryF(items[4], out float z1) ||
                !TryF(items[5], out float x2) || !TryF(items[6], out float y2) || !TryF(items[7], out float z2) ||
                !int.TryParse(items[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
                continue;

            // Corners may come in either order.
            result.Add(new ClassicZone(items[0], type,
                Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2),
                Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2), level));
        }

        return result;
    }

    private static bool TryF(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    public ClassicLocation Locate(float x, float y, float z)
    {
        var region = _regions.FirstOrDefault(r => r.Contains(x, y, z));
        var district = _districts.FirstOrDefault(d => d.Contains(x, y, z));

        // If the lookup returns null for a matched region, the fallback key's text is used
        // instead. If there is no fallback key, the region is null.
        string? regionText = region is not null ? _text(region.Name) : null;

        return new ClassicLocation(
            regionText ?? (_fallbackRegionKey is not null ? _text(_fallbackRegionKey) : null),
            district is not null ? _text(district.Name) : null);
    }
}
