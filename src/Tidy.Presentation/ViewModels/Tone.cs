/*
 * Tone carries meaning and never a colour, so each view decides how Neutral, Success, Info,
 * Warning and Danger look under its theme. Since Warning excludes failure, Danger is the value
 * left for it.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>
/// Presentation tone for status and summary values. Semantic rather than a
/// colour, so it survives theming and higher-contrast modes.
/// </summary>
public enum Tone
{
    Neutral,
    Success,
    /// <summary>For example, files skipped for being too large.</summary>
    Info,
    /// <summary>Risk or caution; never failure of the operation itself.</summary>
    Warning,
    Danger,
}
