/*
 * Turns the results of scan, plan, apply, undo, history, show and recover into text lines written
 * to one TextWriter. Each command method takes one result record. When that result did not
 * succeed, it prints a folder problem or journal message and returns early; otherwise it lists
 * items and ends with a status line. Shared helpers map enum values to phrases, format times in
 * the configured zone, and route names and paths through E so each one is escaped and
 * length-limited. The renderer holds only the writer and the time zone, so its methods can be
 * called in any order.
 */
using System.Globalization;
using Tidy.Contracts;
using Tidy.Core;

namespace Tidy.Cli;

/// <summary>
/// Human renderer. File names pass through DisplayText.Escape because a name is scanner data
/// and may contain terminal control sequences.
/// </summary>
internal sealed class HumanRenderer
{
    private readonly TextWriter _output;
    private readonly TimeZoneInfo _timeZone;

    public HumanRenderer(TextWriter output, TimeZoneInfo timeZone)
    {
        _output = output;
        _timeZone = timeZone;
    }

    /// <summary>
    /// The default cap of 260 characters applies to names and paths, while move IDs pass 20 and
    /// operation IDs pass 60 to keep columns short.
    /// </summary>
    private static string E(string text, int maximum = 260) => DisplayText.Escape(text, maximum);

    private void Line(string text = "") => _output.WriteLine(text);

    private string Time(DateTimeOffset utc)
    {
        // Invariant culture keeps the yyyy-MM-dd HH:mm:ss shape the same in every locale, and the
        // zone offset itself is not printed.
        return TimeZoneInfo.ConvertTime(utc, _timeZone).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    internal void Scan(ScanResult result)
    {
        // For any status other than Ok, Items is not listed; only the requested path, the
        // status and the detail are printed.
        if (result.Status != FolderStatus.Ok)
        {
            FolderProblem(result.RequestedPath, result.Status, result.StatusDetail);
            return;
        }

        Line($"Scanned {E(result.Root.Path)} ({result.Root.FileSystem})");
        Line();
        // Counts only records with no SkipReason, so 10 entries with 3 skipped report 7 eligible.
        int wouldMove = 0;
        foreach (FileRecord record in result.Items)
        {
            if (record.SkipReason is null)
            {
                wouldMove++;
                // The category is padded to 11 characters so that names line up with the '(left)'
                // rows.
                Line($"  {record.Classification.Category,-11} {E(record.Name)}");
            }
            else
            {
                Line($"  {"(left)",-11} {E(record.Name)}  - {Describe(record.SkipReason.Value)}");
            }
        }

        Line();
        Line($"{result.Items.Count} entries; {wouldMove} eligible to be organised. Nothing was changed.");
        Line("Classification uses file name extensions only; files are never opened.");
    }

    internal void Plan(PlanResult result, string? savedTo)
    {
        TidyPlan? plan = result.Plan;
        // A null plan is the only failure check here, and it sends the status to the
        // folder-problem line.
        if (plan is null)
        {
            FolderProblem(result.RequestedPath, result.Status, result.StatusDetail);
            return;
        }

        int ready = plan.Moves.Count(move => move.Readiness == MoveReadiness.Ready);
        // Every move that is not Ready counts as blocked, whatever its other readiness value is.
        int blocked = plan.Moves.Count - ready;
        Line($"Plan for {E(plan.Root.Path)}");
        Line($"Plan ID: {plan.PlanId}");
        Line();

        // Only folders that do not exist yet and have no problem are listed as folders to create.
        List<string> creates = plan.Folders.Where(folder => !folder.Exists && folder.Problem is null)
            .Select(folder => E(folder.Name)).ToList();
        if (creates.Count > 0)
        {
            Line($"Folders to create: {string.Join(", ", creates)}");
            Line();
        }

        Line(plan.Moves.Count == 0 ? "No files to move." : $"Moves ({ready} ready, {blocked} blocked):");
        foreach (PlannedMove move in plan.Moves)
        {
            // An x marks each move that is not ready, and the concern lines below it say whether
            // each concern blocks or is only a note.
            string mark = move.Readiness == MoveReadiness.Ready ? " " : "x";
            Line($" {mark} {E(move.MoveId, 20)}  {E(move.Source.Name)}  ->  {E(move.DestinationFolder)}\\{E(move.DestinationName)}");
            foreach (PlanConcern concern in move.Concerns)
            {
                Line($"           {(concern.Blocking ? "blocked:" : "note:")} {concern.Detail}");
            }
        }

        if (plan.Skipped.Count > 0)
        {
            Line();
            Line($"Left where they are ({plan.Skipped.Count}):");
            foreach (FileRecord record in plan.Skipped)
            {
                // Every record in plan.Skipped must carry a SkipReason, or Value throws
                // InvalidOperationException.
                Line($"    {E(record.Name)}  - {Describe(record.SkipReason!.Value)}");
            }
        }

        Line();
        Line("This was a preview: nothing was changed.");
        // Compares the full saved path with the root plus a backslash, ignoring case, so
        // C:\Docs\plan.json matches root C:\Docs but C:\Docs2\plan.json does not.
        if (savedTo is not null && Path.GetFullPath(savedTo).StartsWith(plan.Root.Path + "\\", StringComparison.OrdinalIgnoreCase))
        {
            Line("Note: the plan file was saved inside the folder being organised. The folder now differs from the plan, so");
            Line("      'apply --folder' will not match it; apply the saved plan file instead, or save plans elsewhere.");
        }

        // When no move is ready, no apply command is suggested.
        if (ready > 0)
        {
            // A saved plan is applied from its file; without one, the command rebuilds the plan
            // from the folder and must repeat the plan's options.
            Line(savedTo is not null
                ? $"Plan saved to {E(savedTo)}. To apply it after review: tidy apply \"{E(savedTo)}\" --approve {plan.PlanId}"
                : $"To apply exactly this plan: tidy apply --folder \"{E(plan.Root.Path)}\" --approve {plan.PlanId}{OptionsText(plan.Options)}");
        }
    }

    /// <summary>
    /// Emits flags only for options that differ from the default, each with a leading space; hidden
    /// files included with rename collisions gives " --include-hidden --on-collision rename".
    /// </summary>
    private static string OptionsText(TidyOptions options)
    {
        string text = string.Empty;
        if (options.IncludeHidden) text += " --include-hidden";
        if (options.MoveUnclassified) text += " --move-unclassified";
        if (options.OnCollision == CollisionPolicy.RenameWithSuffix) text += " --on-collision rename";
        return text;
    }

    internal void Apply(ApplyResult result)
    {
        Outcomes(result.Outcomes, undo: false);
        // StatusDetail is printed when present; otherwise the bare enum name is printed.
        Line(result.StatusDetail ?? result.Status.ToString());
        // The undo hint appears only when the apply produced an operation ID, and it reuses that
        // ID.
        if (result.OperationId is not null)
        {
            Line($"Operation: {result.OperationId}  (undo with: tidy undo {result.OperationId})");
        }
    }

    internal void Undo(UndoResult result)
    {
        Outcomes(result.Outcomes, undo: true);
        // Removed folders are listed after the per-move outcomes and before the status line.
        foreach (string name in result.FoldersRemoved)
        {
            Line($"  Removed the empty folder {E(name)} that the operation had created.");
        }

        Line(result.StatusDetail ?? result.Status.ToString());
    }

    /// <summary>
    /// Apply and undo share this listing. The undo flag changes only the wording of Succeeded, and
    /// states with no phrase print as their enum name. A blank line follows only when something was
    /// listed.
    /// </summary>
    private void Outcomes(IReadOnlyList<MoveOutcome> outcomes, bool undo)
    {
        foreach (MoveOutcome outcome in outcomes)
        {
            string state = outcome.State switch
            {
                MoveState.Succeeded => undo ? "moved back" : "moved",
                MoveState.Failed => "NOT moved",
                MoveState.NotAttempted => "not attempted",
                _ => outcome.State.ToString(),
            };
            Line($"  {E(outcome.MoveId, 20)}  {state,-13} {E(outcome.FromPath)}  ->  {E(outcome.ToPath)}");
            if (outcome.Detail is not null) Line($"           {outcome.Detail}");
        }

        if (outcomes.Count > 0) Line();
    }

    internal void History(HistoryResult result)
    {
        // A journal that could not be read prints its detail or a generic message, and nothing
        // else is listed.
        if (result.Status != JournalStatus.Ok)
        {
            Line(result.StatusDetail ?? "The journal could not be read.");
            return;
        }

        if (result.Operations.Count == 0)
        {
            Line("The journal has no operations.");
            return;
        }

        foreach (OperationRecord operation in result.Operations)
        {
            // Shows MovesInPlace over MovesSelected, such as 4/5, and pads the status and undo
            // columns to 22 and 16 characters.
            Line($"{operation.OperationId}  {Time(operation.StartedUtc)}  {Status(operation.Status),-22} {Undo(operation.Undo),-16} {operation.MovesInPlace}/{operation.MovesSelected} in place  {E(operation.FolderPath)}");
            if (operation.Detail is not null) Line($"    {operation.Detail}");
            foreach (JournalEntry entry in operation.Entries) Entry(entry);
        }

        Line();
        Line($"Journal: {E(result.JournalPath)}");
    }

    internal void Show(HistoryResult result)
    {
        // Any status other than Ok, or an empty list, prints the detail or a not-found message
        // instead of an operation.
        if (result.Status != JournalStatus.Ok || result.Operations.Count == 0)
        {
            Line(result.StatusDetail ?? "The operation was not found.");
            return;
        }

        // Only the first operation is shown; any others in the result are ignored.
        OperationRecord operation = result.Operations[0];
        Line($"Operation {operation.OperationId}");
        Line($"  Folder:   {E(operation.FolderPath)}");
        Line($"  Plan ID:  {operation.PlanId}");
        Line($"  Started:  {Time(operation.StartedUtc)}");
        if (operation.EndedUtc.HasValue) Line($"  Ended:    {Time(operation.EndedUtc.Value)}");
        Line($"  Status:   {Status(operation.Status)}; {Undo(operation.Undo)}");
        if (operation.Detail is not null) Line($"  {operation.Detail}");
        if (operation.FoldersCreated.Count > 0)
        {
            Line($"  Created:  {string.Join(", ", operation.FoldersCreated.Select(name => E(name)))}");
        }

        Line();
        foreach (JournalEntry entry in operation.Entries)
        {
            Entry(entry);
        }
    }

    private void Entry(JournalEntry entry)
    {
        // The undo part is added only when the entry has an undo state.
        string undo = entry.UndoState is null ? string.Empty : $"; undo: {entry.UndoState}";
        Line($"  {E(entry.MoveId, 20)}  {entry.State}{undo}  {E(entry.SourcePath)}  ->  {E(entry.DestinationPath)}");
        if (entry.Detail is not null) Line($"           {entry.Detail}");
        // The undo detail is printed only when the undo did not end as Succeeded.
        if (entry.UndoDetail is not null && entry.UndoState != MoveState.Succeeded)
        {
            Line($"           {entry.UndoDetail}");
        }
    }

    internal void Recover(RecoveryResult result)
    {
        foreach (ReconciledMove moved in result.Reconciled)
        {
            // Reconciled undo moves are tagged '(undo)' so they can be told apart from forward
            // moves of the same operation.
            Line($"  {E(moved.OperationId, 60)} {E(moved.MoveId, 20)}{(moved.IsUndo ? " (undo)" : string.Empty)}: {moved.State}. {moved.Detail}");
        }

        Line(result.StatusDetail ?? result.Status.ToString());
    }

    private void FolderProblem(string path, FolderStatus status, string? detail)
    {
        Line($"{E(path)}: {status}. {detail}");
    }

    /// <summary>
    /// Statuses not named here print as the lower-case enum name.
    /// </summary>
    private static string Status(OperationStatus status) => status switch
    {
        OperationStatus.CompletedWithProblems => "completed with problems",
        OperationStatus.InProgress => "in progress",
        OperationStatus.JournalFailed => "journal failed",
        _ => status.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Any state not named here reads as 'undo interrupted'.
    /// </summary>
    private static string Undo(UndoState state) => state switch
    {
        UndoState.NotUndone => "not undone",
        UndoState.PartiallyUndone => "partly undone",
        UndoState.Undone => "undone",
        UndoState.NothingToUndo => "nothing to undo",
        _ => "undo interrupted",
    };

    /// <summary>
    /// These phrases follow ' - ' in the scan and plan listings, and unknown reasons fall back to
    /// the enum name.
    /// </summary>
    internal static string Describe(SkipReason reason) => reason switch
    {
        SkipReason.Folder => "folder (not entered)",
        SkipReason.Link => "link or junction (not followed)",
        SkipReason.CloudFile => "cloud file",
        SkipReason.ReparsePoint => "special file-system entry",
        SkipReason.Hidden => "hidden file",
        SkipReason.System => "system file",
        SkipReason.InProgressDownload => "download in progress",
        SkipReason.TemporaryFile => "temporary or lock file",
        SkipReason.Unclassified => "no rule recognises it",
        SkipReason.UnsupportedName => "unusual name most programs cannot handle",
        SkipReason.Inaccessible => "could not be examined",
        _ => reason.ToString(),
    };
}
