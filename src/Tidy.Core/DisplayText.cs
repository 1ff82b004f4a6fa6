/*
 * Escape copies text into a StringBuilder, replacing each code point that IsHidden matches, and
 * each unpaired surrogate, with a ⟨U+XXXX⟩ marker. It cuts the input at a length bound before the
 * walk, so the work done depends on that limit and not on the input size. ContainsHidden runs the
 * same surrogate-pair-aware test without building any output. Both methods join a surrogate pair
 * into one code point before asking IsHidden, so a supplementary character is judged as a whole
 * and never as two halves. The command line, the planner, the Windows part and the desktop's
 * Reveal all show outside text through here.
 */
using System.Text;

namespace Tidy.Core;

/// <summary>
/// Makes invisible or control characters visible, and safely limits very large
/// displayed values.
/// </summary>
/// <remarks>
/// File names, folder paths and errors can come from user folders, disk
/// state or native Windows APIs. Callers must keep those values inert while
/// making this text readable.
/// </remarks>
public static class DisplayText
{
    /// <summary>
    /// Bounds allocation before formatting, never only after a long walk.
    /// </summary>
    public static string Escape(string value, int maximumLength, bool allowLineBreaks = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumLength, 1,
            nameof(maximumLength));
        // The bound counts UTF-16 units, not code points or output characters. The result can be
        // longer than the bound because each marker expands one character into several.
        var length = Math.Min(value.Length, maximumLength);
        // Example: "ab" followed by a surrogate pair with maximumLength 3 gives length 3, and
        // value[2] is a high surrogate. Length drops to 2, and the trailing note reports 2 more
        // characters.
        if (length < value.Length && length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            // Never turn a deliberate display bound into malformed text by
            // returning only half of an astral-plane character.
            length--;
        }
        // Sixteen extra slots is only a starting capacity. Markers and the trailing note can still
        // grow the builder past it.
        var builder = new StringBuilder(length + 16);

        for (var index = 0; index < length; index++)
        {
            var current = value[index];
            if (char.IsSurrogate(current))
            {
                // The partner is looked up below length, not value.Length, so nothing beyond the
                // bound is read. After the trim above, a high surrogate at the very end can only
                // be one that is unpaired in the input itself.
                if (char.IsHighSurrogate(current) && index + 1 < length &&
                    char.IsLowSurrogate(value[index + 1]))
                {
                    var codePoint = char.ConvertToUtf32(current, value[index + 1]);
                    if (IsHidden(codePoint))
                    {
                        AppendMarker(builder, codePoint);
                    }
                    else
                    {
                        builder.Append(current).Append(value[index + 1]);
                    }

                    // Skips the low surrogate, which was already consumed as part of the pair.
                    index++;
                    continue;
                }

                // A lone high or low surrogate is marked with its own value, so malformed input
                // appears as text such as ⟨U+D800⟩ and is never passed on raw.
                AppendMarker(builder, current);
                continue;
            }

            // A '\r' passes only when a '\n' follows inside the bound, and that '\n' then passes
            // on the next step. A bare '\r', or one whose '\n' was cut off, falls through to
            // IsHidden and is shown as a marker.
            if (allowLineBreaks && (current == '\n' ||
                (current == '\r' && index + 1 < length && value[index + 1] == '\n')))
            {
                builder.Append(current);
                continue;
            }

            if (IsHidden(current))
            {
                AppendMarker(builder, current);
            }
            else
            {
                builder.Append(current);
            }
        }

        // The note counts removed UTF-16 units using invariant grouping. For example, 5000
        // characters at the default 4096 gives "… (904 more characters not shown)".
        if (length < value.Length)
        {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"… ({value.Length - length:N0} more characters not shown)");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Tests for characters that renderers commonly make visually ambiguous.
    /// </summary>
    public static bool ContainsHidden(string? value)
    {
        // Null and empty both report false.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsHighSurrogate(current) && index + 1 < value.Length &&
                char.IsLowSurrogate(value[index + 1]))
            {
                if (IsHidden(char.ConvertToUtf32(current, value[index + 1])))
                {
                    return true;
                }

                index++;
                continue;
            }

            // A lone surrogate counts as hidden here, matching the marker that Escape gives it.
            if (char.IsSurrogate(current) || IsHidden(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ranges that source review, invariant checks and tests must all share.
    /// Keep this deliberately narrow and auditable for filename review.
    /// </summary>
    internal static bool IsHidden(int codePoint)
    {
        // This one closed list decides both what Escape marks and what ContainsHidden flags, so a
        // change here changes both. Values above 0xFFFF only reach it through a joined surrogate
        // pair.
        return codePoint is
            <= 0x1F or 0x7F or
            >= 0x80 and <= 0x9F or
            0xA0 or 0xAD or
            >= 0x2000 and <= 0x200F or
            0x2028 or 0x2029 or 0x202A or 0x202B or 0x202C or 0x202D or
                0x202E or 0x202F or
            >= 0x205F and <= 0x206F or
            0x115F or 0x1160 or 0x3164 or 0xFFA0 or
            0x061C or 0x180E or
            >= 0xFE00 and <= 0xFE0F or
            0xFFF9 or 0xFFFA or 0xFFFB or
            0x034F or 0xFEFF or
            0x17B4 or 0x17B5 or
            0x2800 or
            >= 0x1D173 and <= 0x1D17A or
            >= 0xE0000 and <= 0xE007F or
            >= 0xE0100 and <= 0xE01EF;
    }

    /// <summary>
    /// Uses code-point notation, not a supplementary placeholder which renders
    /// separately from its neighbouring text.
    /// </summary>
    private static void AppendMarker(StringBuilder builder, int codePoint) =>
        builder.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"⟨U+{codePoint:X4}⟩");
}
