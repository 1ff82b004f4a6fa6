/*
 * The engine behind both programs. It works on one folder through ITidyFileSystem and the
 * IOrganizedFolder it opens, and keeps its history in the JournalStore. Scan lists and describes
 * the folder's entries; Plan adds the category folders and the move access of each file and hands
 * everything to the Planner. Apply, Undo and Recover take the journal lock, so one change runs at a
 * time: Apply refuses a plan that is not the approved one, settles an earlier interrupted operation
 * first, refuses when the folder at the plan's path is no longer the plan's folder, then moves each
 * selected file against its recorded identity, journaling every step before and after it is made.
 * Undo moves files back in the same journal file, and Recover settles every step whose outcome
 * was never recorded by looking where the file really is. History rebuilds operation records from
 * the journal files.
 */
using System.Diagnostics;
using Tidy.Contracts;
using Tidy.Core.Journal;
using Tidy.Core.Planning;
using Tidy.Core.Platform;
using Tidy.Core.Rules;

namespace Tidy.Core;

internal sealed class TidyEngine(ITidyFileSystem fileSystem, JournalStore journal, TimeProvider time) : ITidyEngine
{
    /// <summary>The most entries Tidy scans in one folder, and the most moves one plan may hold.</summary>
    internal const int MaximumEntries = 10_000;

    public Task<ScanResult> ScanAsync(ScanRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var opening = fileSystem.OpenFolder(request.FolderPath, FolderAccess.Read);
            if (opening.Folder is not { } folder)
            {
                return new ScanResult { RequestedPath = request.FolderPath, Status = opening.Status, StatusDetail = opening.Detail, Options = request.Options };
            }

            using (folder)
            {
                return Scan(folder, request.FolderPath, request.Options, progress, cancellationToken);
            }
        }, cancellationToken);

    public Task<PlanResult> PlanAsync(PlanRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var opening = fileSystem.OpenFolder(request.FolderPath, FolderAccess.Read);
            if (opening.Folder is not { } folder)
            {
                return new PlanResult { RequestedPath = request.FolderPath, Status = opening.Status, StatusDetail = opening.Detail };
            }

            using (folder)
            {
                return Plan(folder, request.FolderPath, request.Options, progress, cancellationToken);
            }
        }, cancellationToken);

    public Task<ApplyResult> ApplyAsync(ApplyRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() => Apply(request, progress, cancellationToken), cancellationToken);

    public Task<UndoResult> UndoAsync(UndoRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() => Undo(request, progress, cancellationToken), cancellationToken);

    public Task<HistoryResult> GetHistoryAsync(HistoryRequest request, CancellationToken cancellationToken = default) =>
        Task.Run(() => History(request, cancellationToken), cancellationToken);

    public Task<RecoveryResult> RecoverAsync(IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var locked = Lock(out var rejection, out var detail);
            if (locked is null)
            {
                return new RecoveryResult { Status = RunStatus.Rejected, Rejection = rejection, StatusDetail = detail };
            }

            using (locked)
            {
                return Recover(progress, cancellationToken);
            }
        }, cancellationToken);

    private ScanResult Scan(IOrganizedFolder folder, string requested, TidyOptions options, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new TidyProgress(TidyStage.Scanning));
        var listing = folder.ListEntries(MaximumEntries, cancellationToken);
        if (listing.Status != FolderStatus.Ok || listing.TooMany)
        {
            return new ScanResult
            {
                RequestedPath = requested,
                Status = listing.TooMany ? FolderStatus.TooManyItems : listing.Status,
                StatusDetail = listing.TooMany ? $"Tidy plans at most {MaximumEntries:N0} entries at once." : listing.Detail,
                Root = folder.Root,
                Options = options,
            };
        }

        var items = new List<FileRecord>(listing.Entries.Count);
        foreach (var entry in listing.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(EntryDescriber.Describe(entry, folder.Root, options));
            progress?.Report(new TidyProgress(TidyStage.Scanning, items.Count, listing.Entries.Count, entry.Name));
        }

        return new ScanResult { RequestedPath = requested, Status = FolderStatus.Ok, Root = folder.Root, Options = options, Items = items };
    }

    private PlanResult Plan(IOrganizedFolder folder, string requested, TidyOptions options, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var scan = Scan(folder, requested, options, progress, cancellationToken);
        if (scan.Status != FolderStatus.Ok)
        {
            return new PlanResult { RequestedPath = requested, Status = scan.Status, StatusDetail = scan.StatusDetail };
        }

        progress?.Report(new TidyProgress(TidyStage.Planning));
        var candidates = scan.Items.Where(item => item.SkipReason is null).ToList();
        var subfolders = new Dictionary<FileCategory, SubfolderInfo>();
        foreach (var category in candidates.Select(item => item.Classification.Category).Distinct())
        {
            subfolders[category] = folder.InspectSubfolder(ClassificationRules.FolderName(category), MaximumEntries, cancellationToken);
        }

        var access = new Dictionary<string, AccessCheck>(StringComparer.Ordinal);
        foreach (var item in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            access[item.Name] = folder.CheckMoveAccess(item.Name);
            progress?.Report(new TidyProgress(TidyStage.Planning, access.Count, candidates.Count, item.Name));
        }

        var plan = Planner.Build(folder.Root, options, scan.Items, subfolders, access, time.GetUtcNow());
        return new PlanResult { RequestedPath = requested, Status = FolderStatus.Ok, Plan = plan };
    }

    private ApplyResult Apply(ApplyRequest request, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var started = time.GetUtcNow();
        var clock = time.GetTimestamp();
        var plan = request.Plan;

        ApplyResult Finish(RunStatus status, string? detail, string? operationId = null, IReadOnlyDictionary<string, MoveOutcome>? outcomes = null,
            RejectionReason? rejection = null) => new()
        {
            Status = status,
            Rejection = rejection,
            StatusDetail = detail,
            PlanId = plan?.PlanId ?? string.Empty,
            OperationId = operationId,
            StartedUtc = started,
            Duration = time.GetElapsedTime(clock),
            Outcomes = rejection is RejectionReason.InvalidPlan or RejectionReason.UnsupportedPlanVersion || plan?.Moves is null ? [] : [.. plan.Moves.Select(move => outcomes?.GetValueOrDefault(move.MoveId) ?? NotAttempted(move))],
        };
        ApplyResult Refuse(RejectionReason reason, string detail) => Finish(RunStatus.Rejected, detail, rejection: reason);

        if (plan is null || plan.ContractVersion != TidyContract.Version)
        {
            return Refuse(plan is null ? RejectionReason.InvalidPlan : RejectionReason.UnsupportedPlanVersion,
                "The plan was made by a version of Tidy that this one does not apply.");
        }

        if (PlanValidation.FindProblem(plan, MaximumEntries) is { } invalid)
        {
            return Refuse(RejectionReason.InvalidPlan, invalid);
        }

        if (!string.Equals(request.ApprovedPlanId, plan.PlanId, StringComparison.Ordinal))
        {
            return Refuse(RejectionReason.PlanIdMismatch, "The approved plan ID is not this plan's ID. Nothing was changed.");
        }

        var selected = plan.Moves.Where(move => move.Readiness == MoveReadiness.Ready).ToList();
        if (request.MoveIds is { } ids)
        {
            foreach (var id in ids)
            {
                var move = plan.Moves.FirstOrDefault(move => move.MoveId == id);
                if (move is null)
                {
                    return Refuse(RejectionReason.UnknownMove, $"The plan has no move {DisplayText.Escape(id, 20)}. Nothing was changed.");
                }

                if (move.Readiness != MoveReadiness.Ready)
                {
                    return Refuse(RejectionReason.MoveNotReady, $"Move {id} is blocked in the plan, so it cannot be applied. Nothing was changed.");
                }
            }

            selected = [.. selected.Where(move => ids.Contains(move.MoveId))];
        }

        using var locked = Lock(out var busy, out var busyDetail);
        if (locked is null)
        {
            return Refuse(busy, busyDetail!);
        }

        // An operation cut short earlier is settled before anything new is moved.
        var recovery = Recover(progress, cancellationToken);
        if (recovery.Status is RunStatus.JournalFailed or RunStatus.Rejected)
        {
            return Refuse(RejectionReason.JournalUnavailable, recovery.StatusDetail ?? "The journal could not be written.");
        }

        if (OpenSameFolder(plan.Root, "the plan was made for. Nothing was changed.", out var refusal, out var refusalDetail) is not { } folder)
        {
            return Refuse(refusal, refusalDetail);
        }

        using (folder)
        {
            if (selected.Count == 0)
            {
                return Finish(RunStatus.NothingToDo, "No move in the plan is ready to apply. Nothing was changed.");
            }

            OperationWriter writer;
            try
            {
                writer = journal.Create(plan.PlanId, folder.Root, [.. selected.Select(move => new JournalMove
                {
                    MoveId = move.MoveId,
                    SourceName = move.Source.Name,
                    SourcePath = move.Source.Path,
                    DestinationFolder = move.DestinationFolder,
                    DestinationName = move.DestinationName,
                    DestinationPath = move.DestinationPath,
                    Identity = move.Source.Identity!,
                })]);
            }
            catch (JournalWriteException exception)
            {
                return Finish(RunStatus.JournalFailed, exception.Message + " Nothing was moved.",
                    outcomes: selected.ToDictionary(move => move.MoveId, move => NotAttempted(move) with { Recorded = false }));
            }

            using (writer)
            {
                var (status, detail, outcomes) = Run(plan, selected, request.StopOnFirstProblem, folder, writer, progress, cancellationToken);
                return Finish(status, detail, JournalStore.OperationIdOf(writer), outcomes);
            }
        }
    }


    /// <summary>
    /// Makes the category folders, then moves each selected file against its recorded identity,
    /// journaling each step before and after it is made.
    /// </summary>
    private static (RunStatus, string, Dictionary<string, MoveOutcome>) Run(TidyPlan plan, List<PlannedMove> selected, bool stopOnFirstProblem,
        IOrganizedFolder folder, OperationWriter writer, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var outcomes = new Dictionary<string, MoveOutcome>(StringComparer.Ordinal);
        var folders = new Dictionary<string, SubfolderReady>(StringComparer.OrdinalIgnoreCase);
        var status = OperationStatus.Completed;
        var problem = false;
        PlannedMove? current = null;
        MoveAttempt? attempt = null;
        try
        {
            progress?.Report(new TidyProgress(TidyStage.Applying, 0, selected.Count));
            foreach (var name in selected.Select(move => move.DestinationFolder).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var ready = folder.EnsureSubfolder(name);
                folders[name] = ready;
                if (ready.Ok && ready.Created)
                {
                    writer.Write(new JournalRecord { Type = RecordTypes.FolderCreated, FolderName = ready.ActualName, FolderId = ready.FolderId });
                }
            }

            foreach (var move in selected)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    status = OperationStatus.Canceled;
                    break;
                }

                if (stopOnFirstProblem && problem)
                {
                    break;
                }

                current = move;
                attempt = null;
                var target = folders[move.DestinationFolder];
                if (!target.Ok)
                {
                    attempt = MoveAttempt.Failed(target.Problem ?? TidyProblem.TargetFolderUnavailable, target.Detail);
                    writer.Write(new JournalRecord { Type = RecordTypes.MoveFailed, MoveId = move.MoveId, Problem = attempt.Problem, Detail = attempt.Detail });
                }
                else
                {
                    writer.Write(new JournalRecord { Type = RecordTypes.MoveStarted, MoveId = move.MoveId });
                    attempt = folder.Move(new EntryLocation(null, move.Source.Name), new EntryLocation(target.ActualName, move.DestinationName),
                        move.Source.Identity!, plan.Options.IncludeHidden);
                    writer.Write(attempt.Moved
                        ? new JournalRecord { Type = RecordTypes.MoveSucceeded, MoveId = move.MoveId, FinalPath = attempt.FinalPath, Problem = attempt.Problem, Detail = attempt.Detail }
                        : new JournalRecord { Type = RecordTypes.MoveFailed, MoveId = move.MoveId, Problem = attempt.Problem ?? TidyProblem.Failed, Detail = attempt.Detail });
                }

                outcomes[move.MoveId] = Outcome(move.MoveId, move.Source.Path, move.DestinationPath, attempt);
                problem |= !attempt.Moved;
                current = null;
                progress?.Report(new TidyProgress(TidyStage.Applying, outcomes.Count, selected.Count, move.Source.Name));
            }

            if (status == OperationStatus.Completed && (problem || outcomes.Count < selected.Count))
            {
                status = OperationStatus.CompletedWithProblems;
            }

            writer.Write(new JournalRecord { Type = RecordTypes.End, Status = status });
        }
        catch (JournalWriteException exception)
        {
            // The step being journaled when the journal failed is left for recovery to settle.
            if (current is not null)
            {
                outcomes[current.MoveId] = new MoveOutcome
                {
                    MoveId = current.MoveId,
                    FromPath = current.Source.Path,
                    ToPath = current.DestinationPath,
                    State = attempt is { Moved: true } ? MoveState.Interrupted : MoveState.NotAttempted,
                    Problem = TidyProblem.Failed,
                    Detail = "The journal could not record this move.",
                    Recorded = false,
                };
            }

            return (RunStatus.JournalFailed, exception.Message + " Run 'tidy recover' to settle what was done.", outcomes);
        }

        var moved = outcomes.Values.Count(outcome => outcome.State == MoveState.Succeeded);
        return status switch
        {
            OperationStatus.Canceled => (RunStatus.Canceled, $"Stopped: {moved} of {selected.Count} files moved.", outcomes),
            OperationStatus.CompletedWithProblems => (RunStatus.CompletedWithProblems,
                $"{moved} of {selected.Count} files moved; the others were left where they are.", outcomes),
            _ => (RunStatus.Completed, moved == 1 ? "1 file moved." : $"{moved} files moved.", outcomes),
        };
    }

    private UndoResult Undo(UndoRequest request, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var started = time.GetUtcNow();
        var clock = time.GetTimestamp();
        UndoResult Finish(RunStatus status, string detail, IReadOnlyList<MoveOutcome>? outcomes = null, IReadOnlyList<string>? removed = null,
            RejectionReason? rejection = null) => new()
        {
            Status = status,
            Rejection = rejection,
            StatusDetail = detail,
            OperationId = request.OperationId,
            StartedUtc = started,
            Duration = time.GetElapsedTime(clock),
            Outcomes = outcomes ?? [],
            FoldersRemoved = removed ?? [],
        };
        UndoResult Refuse(RejectionReason reason, string detail) => Finish(RunStatus.Rejected, detail, rejection: reason);

        using var locked = Lock(out var busy, out var busyDetail);
        if (locked is null)
        {
            return Refuse(busy, busyDetail!);
        }

        OperationLog? log;
        try
        {
            if (Recover(progress, cancellationToken).Status == RunStatus.JournalFailed)
            {
                return Refuse(RejectionReason.JournalUnavailable, "The journal could not be written, so nothing was moved back.");
            }

            log = journal.Load(request.OperationId);
        }
        catch (JournalUnavailableException exception)
        {
            return Refuse(RejectionReason.JournalUnavailable, exception.Message);
        }

        if (log is null)
        {
            return Refuse(RejectionReason.OperationNotFound, $"There is no operation {DisplayText.Escape(request.OperationId, 60)} in the journal.");
        }

        if (log.IsDamaged || log.NeedsRecovery || log.Folder is null)
        {
            return Refuse(RejectionReason.OperationDamaged, log.IsDamaged && log.Detail is not null ? log.Detail
                : "Some of the operation's moves were interrupted and could not be checked yet, so nothing was moved back. Run recover first.");
        }

        var entries = log.Entries.Where(entry => entry.IsInPlace).ToList();
        if (request.MoveIds is { Count: > 0 } ids)
        {
            if (ids.FirstOrDefault(id => log.Entries.All(entry => entry.Move.MoveId != id)) is { } unknown)
            {
                return Refuse(RejectionReason.UnknownMove, $"The operation has no move {DisplayText.Escape(unknown, 20)}. Nothing was moved back.");
            }

            if (ids.FirstOrDefault(id => entries.All(entry => entry.Move.MoveId != id)) is { } away)
            {
                return Refuse(RejectionReason.MoveNotReady, $"Move {DisplayText.Escape(away, 20)} is not in its new place, so it cannot be moved back. Nothing was moved back.");
            }

            entries = [.. entries.Where(entry => ids.Contains(entry.Move.MoveId))];
        }

        if (OpenSameFolder(log.Folder, "the operation organised. Nothing was moved back.", out var refusal, out var refusalDetail) is not { } folder)
        {
            return Refuse(refusal, refusalDetail);
        }

        using (folder)
        {
            OperationWriter writer;
            try
            {
                writer = journal.Append(log);
            }
            catch (JournalWriteException exception)
            {
                return Finish(RunStatus.JournalFailed, exception.Message + " Nothing was moved back.");
            }

            using (writer)
            {
                var (status, detail, outcomes, removed) = Reverse(log, entries, folder, writer, progress, cancellationToken);
                return Finish(status, detail, outcomes, removed);
            }
        }
    }

    /// <summary>
    /// Moves each entry back when it is unchanged and its old name is free, then removes the
    /// category folders the run made once they are empty.
    /// </summary>
    private static (RunStatus, string, List<MoveOutcome>, List<string>) Reverse(OperationLog log, List<EntryState> entries,
        IOrganizedFolder folder, OperationWriter writer, IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var outcomes = new List<MoveOutcome>();
        var removed = new List<string>();
        var canceled = false;
        try
        {
            progress?.Report(new TidyProgress(TidyStage.Undoing, 0, entries.Count));
            foreach (var entry in entries)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    canceled = true;
                    break;
                }

                var move = entry.Move;
                writer.Write(new JournalRecord { Type = RecordTypes.UndoStarted, MoveId = move.MoveId });
                var attempt = folder.Move(new EntryLocation(move.DestinationFolder, move.DestinationName), new EntryLocation(null, move.SourceName),
                    move.Identity, allowHidden: true);
                writer.Write(attempt.Moved
                    ? new JournalRecord { Type = RecordTypes.UndoSucceeded, MoveId = move.MoveId, FinalPath = attempt.FinalPath, Problem = attempt.Problem, Detail = attempt.Detail }
                    : new JournalRecord { Type = RecordTypes.UndoFailed, MoveId = move.MoveId, Problem = attempt.Problem ?? TidyProblem.Failed, Detail = attempt.Detail });
                outcomes.Add(Outcome(move.MoveId, move.DestinationPath, move.SourcePath, attempt));
                progress?.Report(new TidyProgress(TidyStage.Undoing, outcomes.Count, entries.Count, move.SourceName));
            }

            foreach (var created in log.FoldersCreated.Where(created => !log.FoldersRemoved.Contains(created.Name, StringComparer.OrdinalIgnoreCase)))
            {
                if (created.FolderId is not null && folder.RemoveEmptySubfolder(created.Name, created.FolderId).Status == FolderRemovalStatus.Removed)
                {
                    writer.Write(new JournalRecord { Type = RecordTypes.FolderRemoved, FolderName = created.Name, FolderId = created.FolderId });
                    removed.Add(created.Name);
                }
            }
        }
        catch (JournalWriteException exception)
        {
            return (RunStatus.JournalFailed, exception.Message + " Run 'tidy recover' to settle what was done.", outcomes, removed);
        }

        var back = outcomes.Count(outcome => outcome.State == MoveState.Succeeded);
        var all = outcomes.Concat(entries.Skip(outcomes.Count).Select(entry => new MoveOutcome
        {
            MoveId = entry.Move.MoveId,
            FromPath = entry.Move.DestinationPath,
            ToPath = entry.Move.SourcePath,
            State = MoveState.NotAttempted,
        })).ToList();
        if (canceled)
        {
            return (RunStatus.Canceled, $"Stopped: {back} of {entries.Count} files moved back.", all, removed);
        }

        return entries.Count == 0
            ? (RunStatus.NothingToDo, "No file of this operation is still in its new place, so nothing was moved back.", all, removed)
            : back == entries.Count
                ? (RunStatus.Completed, back == 1 ? "1 file moved back." : $"{back} files moved back.", all, removed)
                : (RunStatus.CompletedWithProblems, $"{back} of {entries.Count} files moved back; the others were left where they are.", all, removed);
    }

    private HistoryResult History(HistoryRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var records = new List<OperationRecord>();
            if (request.OperationId is not null)
            {
                if (journal.Load(request.OperationId) is not { } log)
                {
                    return new HistoryResult
                    {
                        Status = JournalStatus.NotFound,
                        StatusDetail = $"There is no operation {DisplayText.Escape(request.OperationId, 60)} in the journal.",
                        JournalPath = journal.DirectoryPath,
                    };
                }

                records.Add(Record(log, includeEntries: true));
            }
            else
            {
                foreach (var id in journal.ListOperationIds().Take(request.Limit > 0 ? request.Limit : new HistoryRequest().Limit))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (journal.Load(id) is { } log)
                    {
                        records.Add(Record(log, request.IncludeEntries));
                    }
                }
            }

            return new HistoryResult { Status = JournalStatus.Ok, JournalPath = journal.DirectoryPath, Operations = records };
        }
        catch (JournalUnavailableException exception)
        {
            return new HistoryResult { Status = JournalStatus.Unavailable, StatusDetail = exception.Message, JournalPath = journal.DirectoryPath };
        }
    }

    /// <summary>One operation as its journal tells it.</summary>
    private static OperationRecord Record(OperationLog log, bool includeEntries)
    {
        var entries = log.Entries;
        var moved = entries.Count(entry => entry.WasMoved);
        var undone = entries.Count(entry => entry.IsUndone);
        return new OperationRecord
        {
            OperationId = log.OperationId,
            PlanId = log.PlanId ?? string.Empty,
            FolderPath = log.Folder?.Path ?? string.Empty,
            StartedUtc = log.StartedUtc ?? DateTimeOffset.MinValue,
            EndedUtc = log.EndedUtc,
            Status = log.IsDamaged ? OperationStatus.Damaged
                : log.InProgress ? OperationStatus.InProgress
                : log.Status ?? OperationStatus.Interrupted,
            Undo = entries.Any(entry => entry.Undo == MoveState.Interrupted) ? UndoState.Interrupted
                : moved == 0 ? UndoState.NothingToUndo
                : undone == 0 ? UndoState.NotUndone
                : undone == moved ? UndoState.Undone
                : UndoState.PartiallyUndone,
            Detail = log.Detail,
            MovesSelected = entries.Count,
            MovesInPlace = entries.Count(entry => entry.IsInPlace),
            MovesNotMade = entries.Count(entry => !entry.WasMoved && !entry.HasUnknownOutcome),
            MovesInterrupted = entries.Count(entry => entry.HasUnknownOutcome),
            MovesUndone = undone,
            FoldersCreated = [.. log.FoldersCreated.Select(folder => folder.Name)],
            Entries = includeEntries ? [.. entries.Select(entry => new JournalEntry
            {
                MoveId = entry.Move.MoveId,
                SourcePath = entry.Move.SourcePath,
                DestinationPath = entry.Move.DestinationPath,
                Identity = entry.Move.Identity,
                State = entry.Apply,
                Problem = entry.Problem,
                Detail = entry.Detail,
                UndoState = entry.Undo,
                UndoProblem = entry.UndoProblem,
                UndoDetail = entry.UndoDetail,
            })] : [],
        };
    }

    /// <summary>
    /// Settles every operation that needs it, with the journal lock held: each step whose outcome
    /// was never recorded is settled by looking where its file really is.
    /// </summary>
    private RecoveryResult Recover(IProgress<TidyProgress>? progress, CancellationToken cancellationToken)
    {
        var reconciled = new List<ReconciledMove>();
        var unsettled = 0;
        var operations = 0;
        try
        {
            foreach (var id in journal.ListOperationIds())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return new RecoveryResult { Status = RunStatus.Canceled, StatusDetail = "Checking stopped.", Reconciled = reconciled };
                }

                if (journal.Load(id) is not { NeedsRecovery: true, InProgress: false, Folder: { } root } log)
                {
                    continue;
                }

                operations++;
                progress?.Report(new TidyProgress(TidyStage.Recovering, 0, null, id));
                var opening = fileSystem.OpenFolder(root.Path, FolderAccess.Read);
                using var folder = opening.Folder;
                using var writer = journal.Append(log);
                var open = 0;
                foreach (var entry in log.Entries.Where(entry => entry.HasUnknownOutcome))
                {
                    var undo = entry.Undo == MoveState.Interrupted;
                    var move = entry.Move;
                    var destination = new EntryLocation(move.DestinationFolder, move.DestinationName);
                    var source = new EntryLocation(null, move.SourceName);
                    var (state, detail) = folder is null || folder.Root.FolderId != root.FolderId
                        ? (null, opening.Detail ?? "The operation's folder could not be opened.")
                        : Settle(folder, undo ? destination : source, undo ? source : destination, move.Identity);
                    if (state is null)
                    {
                        open++;
                        continue;
                    }

                    writer.Write(new JournalRecord { Type = undo ? RecordTypes.UndoReconciled : RecordTypes.MoveReconciled, MoveId = move.MoveId, State = state, Detail = detail });
                    reconciled.Add(new ReconciledMove { OperationId = id, MoveId = move.MoveId, IsUndo = undo, State = state.Value, Detail = detail });
                }

                unsettled += open;
                if (open == 0 && log.Status is null)
                {
                    writer.Write(new JournalRecord { Type = RecordTypes.End, Status = OperationStatus.Recovered });
                }
            }
        }
        catch (JournalUnavailableException exception)
        {
            return new RecoveryResult { Status = RunStatus.Rejected, Rejection = RejectionReason.JournalUnavailable, StatusDetail = exception.Message, Reconciled = reconciled };
        }
        catch (JournalWriteException exception)
        {
            return new RecoveryResult { Status = RunStatus.JournalFailed, StatusDetail = exception.Message, Reconciled = reconciled };
        }

        return operations == 0
            ? new RecoveryResult { Status = RunStatus.NothingToDo, StatusDetail = "No operation needed checking." }
            : unsettled > 0
                ? new RecoveryResult { Status = RunStatus.CompletedWithProblems, StatusDetail = $"{unsettled} interrupted moves could not be checked yet; run recover again later.", Reconciled = reconciled }
                : new RecoveryResult { Status = RunStatus.Completed, StatusDetail = $"Every interrupted operation is settled ({reconciled.Count} moves checked).", Reconciled = reconciled };
    }

    /// <summary>
    /// Where an interrupted step's file is: at its target (the step happened), at its origin (it
    /// did not) or in neither place; null when that cannot be told now.
    /// </summary>
    private static (MoveState?, string?) Settle(IOrganizedFolder folder, EntryLocation from, EntryLocation to, FileIdentity identity)
    {
        var there = folder.Locate(to, identity);
        if (there.Status == LocateStatus.Same)
        {
            return (MoveState.ReconciledMoved, "The file was found where the step put it.");
        }

        var here = folder.Locate(from, identity);
        if (here.Status == LocateStatus.Same)
        {
            return (MoveState.ReconciledNotMoved, "The file was found where it was before the step.");
        }

        return there.Status == LocateStatus.Unknown || here.Status == LocateStatus.Unknown
            ? (null, there.Detail ?? here.Detail)
            : (MoveState.ReconciledMissing, "The unchanged file is in neither place.");
    }

    /// <summary>
    /// Opens the folder at root's path for changes when it is still that folder (same volume and
    /// folder id), or says why it is refused; notOurs ends the detail for another folder.
    /// </summary>
    private IOrganizedFolder? OpenSameFolder(RootFolder root, string notOurs, out RejectionReason reason, out string detail)
    {
        var opening = fileSystem.OpenFolder(root.Path, FolderAccess.Modify);
        reason = RejectionReason.FolderUnavailable;
        detail = opening.Detail ?? $"The folder cannot be used: {opening.Status}.";
        if (opening.Folder is not { } folder)
        {
            return null;
        }

        if (folder.Root.VolumeSerialNumber == root.VolumeSerialNumber && folder.Root.FolderId == root.FolderId)
        {
            return folder;
        }

        folder.Dispose();
        reason = RejectionReason.FolderChanged;
        detail = "The folder at that path is not the one " + notOurs;
        return null;
    }

    /// <summary>Takes the journal lock, or says why it cannot be taken.</summary>
    private IDisposable? Lock(out RejectionReason reason, out string? detail)
    {
        reason = RejectionReason.AnotherOperationRunning;
        detail = "Another Tidy run is changing files right now. Try again when it has finished.";
        try
        {
            return journal.TryLock();
        }
        catch (JournalUnavailableException exception)
        {
            reason = RejectionReason.JournalUnavailable;
            detail = exception.Message;
            return null;
        }
    }

    private static MoveOutcome Outcome(string moveId, string from, string to, MoveAttempt attempt) => new()
    {
        MoveId = moveId,
        FromPath = from,
        ToPath = to,
        State = attempt.Moved ? MoveState.Succeeded : MoveState.Failed,
        Problem = attempt.Problem,
        Detail = attempt.Detail,
    };

    /// <summary>A move this run did not attempt, with the problem that blocks it in the plan.</summary>
    private static MoveOutcome NotAttempted(PlannedMove move) => new()
    {
        MoveId = move.MoveId,
        FromPath = move.Source.Path,
        ToPath = move.DestinationPath,
        State = MoveState.NotAttempted,
        Problem = move.Concerns.FirstOrDefault(concern => concern.Blocking)?.Code switch
        {
            ConcernCode.DestinationExists => TidyProblem.TargetExists,
            ConcernCode.ConflictsWithAnotherMove => TidyProblem.ConflictsWithAnotherMove,
            ConcernCode.DestinationFolderUnsafe => TidyProblem.TargetFolderUnsafe,
            ConcernCode.DestinationFolderUnavailable => TidyProblem.TargetFolderUnavailable,
            ConcernCode.AccessDenied => TidyProblem.AccessDenied,
            ConcernCode.InUse => TidyProblem.FileInUse,
            null => null,
            _ => TidyProblem.Failed,
        },
        Detail = move.Concerns.FirstOrDefault(concern => concern.Blocking)?.Detail,
    };
}
