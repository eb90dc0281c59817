namespace GtaTrilogyRpc.Games.Common.Data;

/// <summary>
/// Sanitizes GXT strings for display: formatting tokens such as ~r~ are dropped, ~n~ line
/// breaks become a space, and runs of spaces collapse to a single one.
/// </summary>
public static class GxtText
{
    public static string Clean(string s)
    {
        // Formatting tokens are dropped wholesale; only ~n~ becomes a space.
        var sb = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // An unmatched final tilde is kept as a literal character.
            if (s[i] == '~')
            {
                var end = s.IndexOf('~', i + 1);
                if (end > i)
                {
                    var token = s.AsSpan(i + 1, end - i - 1);
                    // Only n or N inside tildes counts as a line break; every other token,
                    // including empty ~~, is removed.
                    if (token.SequenceEqual("n".AsSpan()) || token.SequenceEqual("N".AsSpan()))
                    {
                        sb.Append(' ');
                    }
                    i = end;
                    continue;
                }
            }
            sb.Append(s[i]);
        }
        // Collapses runs of spaces and trims the ends, e.g. "A~n~~n~B " becomes "A B".
        return string.Join(' ',
            sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
