/*
 * Holds one planned move's pre-flight verdict as an immutable record of a name, a status label, an
 * explanation and a conflict flag, plus a single-string form for controls that flatten it.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>
/// One proposal's pre-flight verdict as the user sees it. It is deliberately
/// phase-agnostic: over the preview it is what the plan WOULD do, over the live
/// applying screen it is that row's settled outcome or the verdict still standing
/// against it. The grid binds this one model either way, so the two screens cannot
/// drift apart.
///
/// <para><c>IsConflict</c> is what keeps the columns composable. A row that would be
/// skipped or refused shows its MECHANISM instead of its destination, and this flag
/// is how the destination column knows to draw the hyphen rather than quote a
/// placement that Apply will not perform - over the preview it would be a row that
/// cannot run.</para>
/// </summary>
public sealed record PreflightRowViewModel(
    string Name,
    StatusLabel State,
    string Explanation,
    bool IsConflict)
{
    /// <summary>The whole row as one cell reads it, for any control that has to flatten
    /// its cells into a single name.</summary>
    public string AccessibleText => $"{Name}: {State.Text}. {Explanation}";

    /// <summary>
    /// ToString returns the same text as AccessibleText, so anything that falls back to ToString
    /// reads the name, status text and explanation together.
    /// </summary>
    public override string ToString() => AccessibleText;
}
