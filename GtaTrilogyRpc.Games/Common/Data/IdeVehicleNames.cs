/*
 * Builds a lookup from integer model id to name by scanning text lines and keeping only rows
 * inside a "cars" … "end" section. Load reads a file and hands its lines to Parse, which fills the
 * dictionary that the instance wraps for Get.
 */
namespace GtaTrilogyRpc.Games.Common.Data;

public sealed class IdeVehicleNames
{
    private readonly Dictionary<int, string> _names;

    private IdeVehicleNames(Dictionary<int, string> names)
    {
        _names = names;
    }

    public int Count => _names.Count;

    public static IdeVehicleNames Load(string idePath, Func<string, string> text)
    {
        return Parse(File.ReadAllLines(idePath), text);
    }

    public static IdeVehicleNames Parse(IEnumerable<string> lines, Func<string, string> text)
    {
        Dictionary<int, string> names = new Dictionary<int, string>();
        bool insideCars = false;

        foreach (string rawLine in lines)
        {
            // Everything after the first '#' is dropped, so a '#' inside a field also cuts off the
            // rest of that row.
            string line = rawLine.Split('#')[0].Trim();
            if (line.Length == 0)
                continue;

            if (line.Equals("cars", StringComparison.OrdinalIgnoreCase))
            {
                insideCars = true;
                continue;
            }

            if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                insideCars = false;
                continue;
            }

            if (!insideCars)
                continue;

            string[] fields = line.Split(',', StringSplitOptions.TrimEntries);

            if (fields.Length < 6 || !int.TryParse(fields[0], out int modelId))
                continue;

            // The sixth field is passed through text; a blank result skips the row, and a repeated
            // id keeps the last name.
            string name = text(fields[5]);
            if (!string.IsNullOrWhiteSpace(name))
                names[modelId] = name;
        }

        return new IdeVehicleNames(names);
    }

    public string? Get(int modelId)
    {
        return _names.TryGetValue(modelId, out string? name) ? name : null;
    }
}
