/*
 * Turns the outcome of checking interrupted moves into a title, a tone, an optional detail and an
 * optional counts line. From maps the run status to a fixed title and tone, tallies the reconciled
 * moves by state, and builds the counts sentence with the supplied ValueFormat. FromFault builds a
 * danger-toned result from an exception instead. Both go through the private constructor, so every
 * instance is set once and never changes afterwards.
 */
using Tidy.Contracts;
using Tidy.Presentation.Formatting;

namespace Tidy.Presentation.ViewModels;

/// <summary>
/// The recovery result as words: checking finished, or Tidy could not act because its
/// own journal is broken. Proposals never produce this view model; they produce an
/// operation view model with a plan.
/// </summary>
public sealed class RecoveryResultViewModel
{
    private RecoveryResultViewModel(
        string title,
        Tone tone,
        string? detail,
        string? countsText)
    {
        Title = title;
        Tone = tone;
        Detail = detail;
        CountsText = countsText;
    }

    public string Title { get; }

    public Tone Tone { get; }

    public string? Detail { get; }

    public string? CountsText { get; }

    /// <summary>The whole result in one sentance, reported when it appears.</summary>
    public string Announcement => Detail is null ? Title + "." : Title + ". " + Detail;

    public static RecoveryResultViewModel From(
        RecoveryResult result,
        ValueFormat format)
    {
        // Both arguments are checked before the status switch, so a null fails at once with
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(format);

        (string title, Tone tone) = result.Status switch
        {
            RunStatus.NothingToDo => ("Nothing needed checking", Tone.Neutral),
            RunStatus.Completed => ("Checked: every interrupted move is settled", Tone.Success),
            RunStatus.CompletedWithProblems => ("Some interrupted moves could not be checked yet", Tone.Warning),
            RunStatus.Canceled => ("Checking stopped", Tone.Warning),
            RunStatus.Rejected => (result.Rejection is { } reason ? Wording.Rejection(reason).Title : "Tidy refused the request", Tone.Danger),
            RunStatus.JournalFailed => ("The journal could not be written", Tone.Danger),
            _ => ("Checking finished with an unrecognised result", Tone.Warning)
        };

        // Each tally walks Reconciled separately, so a move in any state other than these three
        // still counts toward the total but appears in none of the three figures.
        int had = result.Reconciled.Count(move => move.State is MoveState.ReconciledMoved);
        int hadNot = result.Reconciled.Count(move => move.State is MoveState.ReconciledNotMoved);
        int inNeither = result.Reconciled.Count(move => move.State is MoveState.ReconciledMissing);

        // With no reconciled moves the counts line is null rather than a sentence of zeros;
        // otherwise three moves with two ReconciledMoved and one ReconciledNotMoved report 2 had happened, 1 had
        // not, 0 found in neither place.
        string? countsText = result.Reconciled.Count == 0
            ? null
            : format.Count(result.Reconciled.Count, "interrupted step", "interrupted steps")
            + " settled: "
            + format.Number(had) + " had happened, "
            + format.Number(hadNot) + " had not, "
            + format.Number(inNeither) + " found in neither place. "
            + "Checking moves no files; each file's result is in its operation below.";

        return new RecoveryResultViewModel(
            title,
            tone,
            DisplayText.Reveal(result.StatusDetail),
            countsText);
    }

    /// <summary>
    /// A fault in Tidy's own code on the recovery path. The interrupted operation is
    /// left exactly where the failure found it - nothing was written - so a later
    /// check can still settle it.
    /// </summary>
    public static RecoveryResultViewModel FromFault(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The detail puts the exception's type name before its message, separated by a colon.
        return new RecoveryResultViewModel(
            "Tidy ran into an unexpected problem while checking",
            Tone.Danger,
            DisplayText.Reveal(exception.GetType().Name + ": " + exception.Message),
            "Checking moves no files. The interrupted operations stay as they are and can be checked again.");
    }
}
