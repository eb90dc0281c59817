/*
 * Checks the zone and vehicle parsers that work from text lines. ClassicZoneMap and SaZoneMap turn
 * zone lines into boxes and map a point to a region and district name, and IdeVehicleNames maps
 * model ids to names. Each test parses lines and builds a map with the shared Lookup over the Text
 * table. It then asserts on the results of Locate or Get.
 */
using GtaTrilogyRpc.Games.Common.Data;
using GtaTrilogyRpc.Games.SanAndreas.Data;

namespace GtaTrilogyRpc.Tests;

public class MapDataTests
{
    /// <summary>
    /// Keys match ignoring case. Lookup returns null for a missing key, and the maps treat that as
    /// a zone or vehicle with no name.
    /// </summary>
    private static readonly Dictionary<string, string> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IND_ZON"] = "Portland", ["COM_ZON"] = "Staunton Island", ["REDLIGH"] = "Red Light District",
        ["CHINA"] = "Chinatown", ["LA"] = "Los Santos", ["GAN"] = "Ganton", ["GAN1"] = "Ganton",
        ["GROVE"] = "Grove Street", ["SF"] = "San Fierro", ["CITY"] = "Liberty City", ["TAXI"] = "Taxi",
    };

    private static string? Lookup(string key) => Text.GetValueOrDefault(key);

    [Fact]
    public void ClassicZoneMapPicksTheSmallestNamedZoneAndFallsBackToTheRegion()
    {
        // Only five lines become zones. The header is skipped, BROKEN fails on its non-numeric x,
        // and OUTSIDE comes after "end", where parsing stops.
        var zones = ClassicZoneMap.ParseZon([
            "zone # comment",
            "IND_ZON, 0, 100, 100, -50, -100, -100, 50, 1",
            "REDLIGH, 0, -20, -20, -50, 20, 20, 50, 1",
            "CHINA,   1, -5, -5, -50, 5, 5, 50, 1",
            "UNNAMED, 0, -1, -1, -50, 1, 1, 50, 1",
            "NOTEXT,  2, -2, -2, -50, 2, 2, 50, 1",
            "BROKEN, 0, x, 0, 0, 1, 1, 1, 1",
            "end",
            "OUTSIDE, 0, -1000, -1000, -1000, 1000, 1000, 1000, 1",
        ]);
        Assert.Equal(5, zones.Count);
        // IND_ZON lists its corners as 100,100 then -100,-100, so a MinX of -100 shows that the
        // corners are sorted into min and max.
        Assert.Equal(-100, zones[0].MinX);

        // IND_ZON and COM_ZON are the region keys. CITY names the fallback region, used when no
        // region box holds the point.
        var map = new ClassicZoneMap(zones, Lookup, ["IND_ZON", "COM_ZON"], "CITY");

        // Only IND_ZON, REDLIGH and CHINA count here; UNNAMED and NOTEXT have no text and are left
        // out.
        Assert.Equal(3, map.ZoneCount);
        // The origin lies in REDLIGH (40 wide) and CHINA (10 wide), and the smaller CHINA wins.
        // The even smaller UNNAMED does not win, because it has no name.
        Assert.Equal(new ClassicLocation("Portland", "Chinatown"), map.Locate(0, 0, 0));
        // 20,20 is REDLIGH's maximum corner, so points on a box edge count as inside.
        Assert.Equal(new ClassicLocation("Portland", "Red Light District"), map.Locate(20, 20, 0));
        // Only the region box holds x 90, and the region is not reported again as the district.
        Assert.Equal(new ClassicLocation("Portland", null), map.Locate(90, 0, 0));
        // x 500 is outside every box, so the region comes from the CITY fallback.
        Assert.Equal(new ClassicLocation("Liberty City", null), map.Locate(500, 0, 0));
        // Without a fallback key, the same point gets neither a region nor a district.
        Assert.Equal(new ClassicLocation(null, null), new ClassicZoneMap(zones, Lookup, ["IND_ZON"]).Locate(500, 0, 0));
    }

    [Fact]
    public void SaZoneMapRanksDistrictsByAreaAndRegionsByFileOrder()
    {
        // SHORT has too few fields and is dropped, which leaves four zones.
        var zones = SaZoneMap.ParseZon([
            "zone",
            "LA, 0, -3000, -3000, -100, 3000, 3000, 900, 0, LA",
            "SF, 0, -100, -100, -100, 100, 100, 900, 0, SF",
            "GAN1, 0, -500, -500, -100, 500, 500, 900, 0, GAN",
            "GROVE, 0, -50, -50, -100, 50, 50, 900, 0, GROVE",
            "SHORT, 0, 1, 2, 3",
            "END",
        ]);
        var map = SaZoneMap.FromZones(zones, Lookup);

        Assert.Equal(4, map.ZoneCount);
        // GROVE (100 wide) beats GAN1 (1000 wide) at the origin. SF also holds the origin, but LA
        // comes first in the file and gives the region.
        Assert.Equal(new SaLocation("Los Santos", "Grove Street"), map.Locate(0, 0, 0));
        // x 400 is outside GROVE but inside GAN1, whose text is Ganton.
        Assert.Equal(new SaLocation("Los Santos", "Ganton"), map.Locate(400, 0, 0));
        // x 9000 lies beyond even the LA box.
        Assert.Equal(new SaLocation(null, null), map.Locate(9000, 0, 0));
    }

    [Fact]
    public void IdeVehicleNamesReadOnlyTheCarsSection()
    {
        // Only the cars section is read, so the objs row 90 is ignored even though its last field
        // is a known key.
        var names = IdeVehicleNames.Parse([
            "objs",
            "90, notacar, a, b, c, TAXI",
            "end",
            "cars",
            "# id, model, txd, type, handling, gxt key",
            "110, taxi, taxi, car, TAXI, TAXI, 0",
            "111, cab, cab, car, CAB, NOKEY",
            "112, short, x",
            "abc, bad, bad, car, BAD, TAXI",
            "end",
        ], key => Lookup(key) ?? "");

        // Row 111 has NOKEY, which the lookup turns into an empty string, so it has no name. Row
        // 112 has too few fields and "abc" is not a number, so only 110 survives.
        Assert.Equal(1, names.Count);
        Assert.Equal("Taxi", names.Get(110));
        Assert.Null(names.Get(90));
        Assert.Null(names.Get(111));
    }
}
