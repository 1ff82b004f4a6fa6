/*
 * Checks folder-box text without touching the filesystem and returns either the path to use or a
 * user-facing reason. Typed text is first trimmed and unquoted. Empty text, text containing "://"
 * and paths that are not fully qualified are then refused, in that order. Whatever survives is
 * handed on unchanged.
 */
namespace Tidy.Presentation.Input;

/// <summary>
/// What typed or pasted folder text is worth: the exact path to hand to the rest of the
/// application, or the reason it is not yet a folder.
/// </summary>
/// <param name="Path">The path exactly as entered, or null when there is nothing to hand on yet.</param>
/// <param name="Error">Why there is nothing to hand on yet; null exactly when <paramref name="Path"/> is not.</param>
public sealed record FolderInputResult(string? Path, string? Error)
{
    /// <summary>True exactly when there is a path to hand on.</summary>
    public bool IsValid => Path is not null;
}

/// <summary>
/// Turns what the folder box holds into a hand-off. Pure on purpose: the same text always
/// means the same thing, so the behaviour is pinned by tests rather than by a live account,
/// a real desktop or a filesystem.
/// </summary>
public static class FolderInput
{
    /// <summary>What an empty box means.</summary>
    public const string EmptyError = "Choose a folder to organise, or type its full path.";

    /// <summary>What a web address means. It must not quietly become an empty path.</summary>
    public const string WebAddressError = "Tidy organises folders on this computer. A web address cannot be organised.";

    /// <summary>What a typed or pasted relative path means; Windows refuses to guess one.</summary>
    public const string RelativeError = "Type the full path of the folder, for example C:\\Users\\you\\Downloads.";

    /// <summary>
    /// Reads what the box holds. A well-formed absolute path is accepted whether or not it
    /// exists; this check never asks the filesystem.
    /// </summary>
    /// <param name="text">What the box holds.</param>
    /// <param name="exact">
    /// True when the text is already an exact complete value handed over programmatically
    /// rather than by a person typing in the box. Exact text is neither trimmed nor unquoted;
    /// typed text is trimmed and loses one surrounding pair of quotes.
    /// </param>
    public static FolderInputResult Parse(string text, bool exact = false)
    {
        // A null argument is read as empty text, so it ends in EmptyError rather than throwing.
        var entered = text ?? string.Empty;
        if (!exact)
        {
            entered = entered.Trim();
            // The length check keeps a lone quote from counting as both ends. Only one pair is
            // removed and the inside is trimmed again, so typed   "C:\Data "   becomes C:\Data.
            if (entered.Length >= 2 && entered[0] == '"' && entered[^1] == '"')
            {
                entered = entered[1..^1].Trim();
            }
        }

        // Exact text skipped the trim, so exact text that is only whitespace is still caught here.
        if (entered.Length == 0 || string.IsNullOrWhiteSpace(entered))
        {
            return new FolderInputResult(null, EmptyError);
        }

        // A web address is refused by name rather than treated as a path.
        if (entered.Contains("://", StringComparison.Ordinal))
        {
            return new FolderInputResult(null, WebAddressError);
        }
        // Drive-relative text such as C:Data, and rooted text without a drive such as \Data, are
        // not fully qualified and are refused. C:\Data and \\server\share pass.
        if (!Path.IsPathFullyQualified(entered))
        {
            return new FolderInputResult(null, RelativeError);
        }

        // The exact path, unchanged: no TrimEnd, no symlink resolution, no relativisation.
        return new FolderInputResult(entered, null);
    }
}
