/*
 * Reveal and ContainsHidden are the desktop's names for Tidy.Core.DisplayText, which the command
 * line and the core use too, so every part marks hidden characters and bounds long text the same
 * way: each code point that would be hidden, and each unpaired surrogate, is shown as a ⟨U+XXXX⟩
 * marker, and text past the bound is cut with a note of how much more there was.
 */
namespace Tidy.Presentation.Formatting;

/// <summary>
/// Makes invisible or control characters visible, and safely limits very large
/// displayed values.
/// </summary>
/// <remarks>
/// Stage names, exclusion names and errors can come from user folders, disk
/// state or native Windows APIs. Callers must keep those values inert while
/// making this text readable.
/// </remarks>
public static class DisplayText
{
    /// <summary>
    /// Default display bound for values that are not file or folder names.
    /// </summary>
    public const int DefaultMaximumLength = 4096;

    /// <summary>
    /// Audited bound for file or folder names.
    /// </summary>
    public const int NameMaximumLength = 300;

    /// <summary>
    /// Bounds allocation before formatting, never only after a long walk.
    /// </summary>
    public static string? Reveal(string? value,
        int maximumLength = DefaultMaximumLength, bool allowLineBreaks = false)
    {
        // A null value returns null before maximumLength is checked, so a bad bound is only
        // reported for a non-null value.
        return value is null ? null : Tidy.Core.DisplayText.Escape(value, maximumLength, allowLineBreaks);
    }

    /// <summary>
    /// Tests for characters that renderers commonly make visually ambiguous.
    /// </summary>
    public static bool ContainsHidden(string? value) => Tidy.Core.DisplayText.ContainsHidden(value);
}
