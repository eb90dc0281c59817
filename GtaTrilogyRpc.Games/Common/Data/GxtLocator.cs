namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// Finds the English text pack inside a text directory, falling back to the
/// first text pack by name.
/// </summary>
public static class GxtLocator
{
    private static readonly string[] Preferred = ["american", "english"];

    public static string? Find(string textDirectory)
    {
        if (!Directory.Exists(textDirectory))
            return null;

        // Preferred names are checked in order before any other pack.
        foreach (string name in Preferred)
        {
            string candidate = Path.Combine(textDirectory, name + ".gxt");
            if (File.Exists(candidate))
                return candidate;
        }

        // Sorting by name makes the fallback choice the same on every run regardless of directory
        // order.
        return Directory.EnumerateFiles(textDirectory, "*.gxt")
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
    }
}
