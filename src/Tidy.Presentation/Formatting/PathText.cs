/*
 * Both methods work on the path text alone and never touch the disk. The same input therefore
 * always gives the same result.
 */
namespace Tidy.Presentation.Formatting;

/// <summary>
/// Pure path presentation helpers.
/// </summary>
public static class PathText
{
    /// <summary>
    /// Last raw directory component of a full Windows path.
    /// </summary>
    public static string LastSegment(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Trailing separators are removed first, so "C:\Users\Docs\" yields "Docs".
        var trimmed = path.TrimEnd('\\', '/');
        var index = trimmed.LastIndexOfAny(['\\', '/']);
        var segment = index >= 0 ? trimmed[(index + 1)..] : trimmed;
        // If nothing is left, for example when the path is only separators, the untouched input is
        // returned rather than an empty string.
        return segment.Length > 0 ? segment : path;
    }

    /// <summary>
    /// Returns a display-friendly path relative to a chosen root (case-insensitive).
    /// </summary>
    public static string RelativeTo(string? path, string? root)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        if (string.IsNullOrEmpty(root))
            return path;
        // The root gets exactly one trailing backslash. "C:\Data" and "C:\Data\" then match alike,
        // and "C:\Database\x" does not count as lying under "C:\Data".
        var prefix = root.TrimEnd('\\') + "\\";
        // A path equal to the root plus its separator is returned whole rather than as an empty
        // string. Forward slashes are not treated as separators here.
        if (path.Length <= prefix.Length ||
            !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return path;
        return path[prefix.Length..];
    }
}
