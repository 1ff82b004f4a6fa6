using Tidy.Contracts;

namespace Tidy.Presentation.ViewModels;

/// <summary>
/// The user's language: plain, friendly and specific about what actually happened.
/// These are the strings Tidy shows, so product decisions about wording live here,
/// in one tested place, rather than scattered through view models. There is no
/// localisation system yet, so every value is in English.
/// </summary>
/// <remarks>
/// Several wordings make a guarantee. They are truthful only while the engine keeps
/// its contract: it never moves a file it could not prove unchanged, and it checks
/// where a file is before it reports an outcome.
/// </remarks>
public static class Wording
{
    /// <summary>How many operations the journal keeps before it removes the oldest.</summary>
    public const int JournalOperationLimit = 100;

    /// <summary>The journal limit as a complete sentence, for places that can say only one thing.</summary>
    public const string JournalLimitNote =
        "Tidy's journal keeps the most recent 100 operations. Older ones are removed " +
        "when a new one starts, and can no longer be undone.";

    /// <summary>
    /// What undo does and does not promise. Truthful only while an undo conflict is never applied.
    /// </summary>
    public const string UndoIsNotGuaranteed =
        "Undo moves a file back only if it is still the same, unchanged file and its original name is " +
        "free. Anything else is a conflict: Tidy leaves that file exactly where it is and says why.";

    /// <summary>
    /// What undo does and does not promise, together with the journal's limit. Truthful
    /// only while the engine keeps its conflict checks, and while the journal keeps 100
    /// operations and removes the oldest once the limit is reached.
    /// </summary>
    public const string UndoLimits = UndoIsNotGuaranteed + " " + JournalLimitNote;

    /// <summary>
    /// That an interrupted run leaves some files moved and not the rest. Truthful only while
    /// journaled moves are durable and an unjournaled move is left in place untouched.
    /// </summary>
    public const string NotATransaction =
        "If the run stops part-way, the files already moved stay moved and are recorded; the rest are not touched.";

    /// <summary>The user-facing name of a file-type group, by its stable identifier.</summary>
    public static string CategoryName(FileCategory category) => category switch
    {
        FileCategory.Documents => "Documents",
        FileCategory.Images => "Images",
        FileCategory.Videos => "Videos",
        FileCategory.Audio => "Audio",
        FileCategory.Archives => "Archives",
        FileCategory.Installers => "Installers",
        FileCategory.Other => "Other",
        _ => "Unrecognised category",
    };

    /// <summary>The user-facing title and guidance for a folder that could not be used.</summary>
    public static (string Title, string Detail) FolderProblem(FolderStatus status) => status switch
    {
        FolderStatus.NotFound => (
            "This folder does not exist",
            "Check the path for typing mistakes, or choose the folder with Browse."),
        FolderStatus.AccessDenied => (
            "Windows denied access to this folder",
            "Tidy runs with your own permissions and never asks for administrator rights. " +
            "Choose a folder you can open in File Explorer."),
        FolderStatus.NotAFolder => (
            "This is not a folder",
            "Tidy organises the files inside a folder. Choose the folder that holds the file instead."),
        FolderStatus.InvalidPath => (
            "This path cannot be used",
            "Check the path for typing mistakes. Tidy does not guess at a path Windows could read " +
            "in more than one way, such as a folder name that ends in a dot or a space."),
        FolderStatus.NotAllowed => (
            "Tidy does not organise this folder",
            "To protect Windows, your programs and your settings, Tidy never organises a drive itself, " +
            "the Windows and program folders, ProgramData, AppData or your user folder itself. " +
            "Choose a folder such as Downloads."),
        FolderStatus.UnsupportedLocation => (
            "This location is not supported",
            "Tidy organises folders on this computer's own drives. Network folders, and folders kept in " +
            "sync by a cloud service such as OneDrive, are not supported: the service may change or move " +
            "the files itself, so Tidy could not verify or undo its moves."),
        FolderStatus.UnsupportedFileSystem => (
            "This drive is not supported",
            "Tidy needs an NTFS drive, where it can recognise each file after moving it, and so verify and " +
            "undo every move. USB sticks and memory cards often use FAT32 or exFAT; these, and ReFS, are not " +
            "supported in this version."),
        FolderStatus.TooManyItems => (
            "This folder holds too many items",
            "Tidy plans at most 10,000 entries at once. " +
            "Choose a smaller folder."),
        FolderStatus.Failed => (
            "Tidy could not scan this folder",
            "Try again. If it keeps happening, the details may help."),
        _ => (
            "Tidy could not scan this folder",
            "The engine gave an answer this version of Tidy does not recognise."),
    };

    /// <summary>The short label for why an entry is left alone.</summary>
    public static string SkipLabel(SkipReason reason) => reason switch
    {
        SkipReason.Folder => "Folder",
        SkipReason.Link => "Link or junction",
        SkipReason.CloudFile => "Cloud file",
        SkipReason.ReparsePoint => "Special entry",
        SkipReason.Hidden => "Hidden file",
        SkipReason.System => "System file",
        SkipReason.InProgressDownload => "Unfinished download",
        SkipReason.TemporaryFile => "Temporary or lock file",
        SkipReason.Unclassified => "Not recognised",
        SkipReason.UnsupportedName => "Unusual name",
        SkipReason.Inaccessible => "Could not be examined",
        _ => "Left alone",
    };

    /// <summary>A truthful, specific sentence explaining why an entry is left alone.</summary>
    public static string SkipExplanation(SkipReason reason) => reason switch
    {
        SkipReason.Folder =>
            "Tidy organises only the files directly in this folder. It never enters, moves or changes a subfolder.",
        SkipReason.Link => "Tidy never follows or moves links and junctions.",
        SkipReason.CloudFile => "A cloud service such as OneDrive manages this file, so Tidy leaves it alone.",
        SkipReason.ReparsePoint => "This is a special kind of file-system entry that Tidy does not move.",
        SkipReason.Hidden => "Hidden files stay where they are unless you include them in the options.",
        SkipReason.System => "Files marked as system files, such as desktop.ini, are never moved.",
        SkipReason.InProgressDownload => "This looks like a download that is still running or did not finish.",
        SkipReason.TemporaryFile => "Temporary and lock files belong to a program that may still be using them.",
        SkipReason.Unclassified =>
            "No rule recognises this file's extension. To move such files into an Other folder, " +
            "turn that on in the options.",
        SkipReason.UnsupportedName =>
            "Most Windows programs cannot handle this name (for example, it ends in a dot or a space), " +
            "so Tidy leaves it alone.",
        SkipReason.Inaccessible => "Windows did not let Tidy examine this entry.",
        _ => "Tidy leaves this entry alone.",
    };

    /// <summary>The card heading for a named concern.</summary>
    public static string ConcernLabel(ConcernCode code) => code switch
    {
        ConcernCode.DestinationExists => "Name already taken",
        ConcernCode.RenamedToAvoidCollision => "New name",
        ConcernCode.ConflictsWithAnotherMove => "Same name as another file",
        ConcernCode.DestinationFolderUnsafe => "Destination not a normal folder",
        ConcernCode.DestinationFolderUnavailable => "Destination unavailable",
        ConcernCode.AccessDenied => "Permission denied",
        ConcernCode.InUse => "In use",
        _ => "Concern",
    };

    /// <summary>The badge label for a readiness value.</summary>
    public static string Readiness(MoveReadiness readiness) => readiness switch
    {
        MoveReadiness.Ready => "Ready",
        MoveReadiness.Blocked => "Will not be moved",
        _ => "Will not be moved",
    };

    /// <summary>The label and severity for what was done with one file.</summary>
    public static StatusLabel MoveStateLabel(MoveState state, bool undo = false) => state switch
    {
        MoveState.NotAttempted => new("Not attempted", Tone.Neutral),
        MoveState.Started => new("Outcome not known yet", Tone.Info),
        MoveState.Succeeded => new(undo ? "Moved back" : "Moved", Tone.Success),
        MoveState.Failed => new(undo ? "Not moved back" : "Not moved", Tone.Warning),
        MoveState.Interrupted => new(undo ? "Undo interrupted, not checked yet" : "Interrupted, not checked yet", Tone.Danger),
        MoveState.ReconciledMoved => new(undo ? "Found back in its original place" : "Found in its new place", Tone.Success),
        MoveState.ReconciledNotMoved => new(undo ? "Found still in its new place" : "Found where it started", Tone.Neutral),
        MoveState.ReconciledMissing => new("Found in neither place", Tone.Warning),
        _ => new("Unknown state", Tone.Danger),
    };

    /// <summary>The sentence underneath a file-level outcome; empty when none is needed.</summary>
    public static string MoveStateExplanation(MoveState state, bool undo = false) => state switch
    {
        MoveState.NotAttempted => undo
            ? "Tidy did not get to this file, so it was not moved back."
            : "Tidy did not get to this file, so it was not touched.",
        MoveState.Started => "Tidy started on this file; its outcome is recorded as soon as it is known.",
        MoveState.Interrupted =>
            "Tidy stopped while working on this file, so whether it moved is not known yet. " +
            "Choose Check now in History: Tidy looks where the file really is.",
        MoveState.ReconciledMissing =>
            "After an interruption, Tidy found this file in neither place: something else moved, renamed or deleted it.",
        MoveState.Succeeded or MoveState.Failed or MoveState.ReconciledMoved or MoveState.ReconciledNotMoved =>
            string.Empty,
        _ => "This version of Tidy does not recognise this state. Do not assume the file was moved.",
    };

    /// <summary>The short label for a problem.</summary>
    public static string ProblemLabel(TidyProblem problem) => problem switch
    {
        TidyProblem.FileMissing => "No longer there",
        TidyProblem.FileChanged => "Changed since",
        TidyProblem.FileInUse => "In use",
        TidyProblem.AccessDenied => "Permission denied",
        TidyProblem.TargetExists => "Name already taken",
        TidyProblem.TargetFolderUnsafe => "Destination not a normal folder",
        TidyProblem.TargetFolderUnavailable => "Destination unavailable",
        TidyProblem.UnsupportedEntry => "No longer an ordinary file",
        TidyProblem.NotSameVolume => "Different drive",
        TidyProblem.ConflictsWithAnotherMove => "Same destination as another file",
        TidyProblem.Failed => "Could not be moved",
        _ => "Problem",
    };

    /// <summary>Plain advice for a problem, in the sentence shape the row displays.</summary>
    public static string ProblemGuidance(TidyProblem problem, bool undo) => problem switch
    {
        TidyProblem.FileMissing => undo
            ? "The file is no longer where Tidy put it (something moved, renamed or deleted it), so Tidy could not move it back."
            : "The file was moved, renamed or deleted after the scan, so Tidy left it alone.",
        TidyProblem.FileChanged => undo
            ? "The file was changed or replaced after Tidy moved it, so Tidy left it where it is. Move it yourself if you want it back."
            : "The file was changed or replaced after the scan, so Tidy left it where it is. Scan again to include it.",
        TidyProblem.FileInUse => "Another program has the file open. Close that program, then try again.",
        TidyProblem.AccessDenied => "Windows did not allow Tidy to move this file with your permissions.",
        TidyProblem.TargetExists => undo
            ? "Something with the file's original name is in the folder now. Tidy never overwrites anything: " +
              "rename or move that item, then undo again to retry."
            : "Something with this name is already in the destination folder. Tidy never overwrites anything, " +
              "so it left this file where it is.",
        TidyProblem.TargetFolderUnsafe =>
            "The destination is a link or not a normal folder, so Tidy moved nothing into it.",
        TidyProblem.TargetFolderUnavailable => "The destination folder could not be created or opened.",
        TidyProblem.UnsupportedEntry => "The name now belongs to a link or another kind of entry that Tidy does not move.",
        TidyProblem.NotSameVolume => "The move would have left the folder's drive, which Tidy never does.",
        TidyProblem.ConflictsWithAnotherMove => "Another file in this run has the same destination.",
        _ => undo
            ? "The file was not moved back and was not changed."
            : "The file was not moved and was not changed.",
    };

    /// <summary>Why the engine refused a request, in terms of what to check next.</summary>
    public static (string Title, string Detail) Rejection(RejectionReason reason, bool undo = false) => reason switch
    {
        RejectionReason.PlanIdMismatch => (
            "The plan did not match what you approved",
            "Tidy refused to apply it. Scan the folder again and review the new plan."),
        RejectionReason.UnsupportedPlanVersion => (
            "This plan was made by another version of Tidy",
            "Scan the folder again to make a new plan."),
        RejectionReason.InvalidPlan => (
            "The plan is not one Tidy would make",
            "Tidy refused to apply it. Scan the folder again and review the new plan."),
        RejectionReason.UnknownMove => (
            undo ? "A selected file is not part of this operation" : "A selected move is not part of this plan",
            "Refresh and try again."),
        RejectionReason.MoveNotReady => (
            undo ? "A selected file is not in its new place" : "A selected move is blocked",
            "Refresh and try again."),
        RejectionReason.FolderUnavailable => (
            "The folder cannot be opened now",
            "Check that the folder still exists and that its drive is connected, then try again."),
        RejectionReason.FolderChanged => (
            "This is no longer the same folder",
            undo
                ? "The folder at this path was replaced or re-created after the operation, so Tidy will not move " +
                  "anything in it."
                : "The folder at this path was replaced or re-created after the scan. Scan it again."),
        RejectionReason.FolderNotAllowed => (
            "Tidy does not organise this folder", "The folder is protected, or is in a location or on a drive Tidy does not support."),
        RejectionReason.AnotherOperationRunning => (
            "Another Tidy operation is running",
            "Another Tidy window, or the tidy command line, is moving files right now. " +
            "Wait for it to finish, then try again."),
        RejectionReason.JournalUnavailable => (
            "Tidy cannot write its journal",
            "Without its journal Tidy cannot record moves, so it moved nothing. The details say why."),
        RejectionReason.OperationNotFound => (
            "This operation is no longer in the journal",
            JournalLimitNote),
        RejectionReason.OperationDamaged => (
            "This operation's journal is damaged",
            "Tidy cannot rely on a damaged journal, so it will not undo this operation."),
        _ => ("Tidy refused the request", "The engine gave a reason this version of Tidy does not recognise."),
    };

    /// <summary>The label and severity for an operation's outcome.</summary>
    public static StatusLabel OperationLabel(OperationStatus status) => status switch
    {
        OperationStatus.InProgress => new("Running now", Tone.Info),
        OperationStatus.Interrupted => new("Interrupted, needs checking", Tone.Danger),
        OperationStatus.Completed => new("Completed", Tone.Success),
        OperationStatus.CompletedWithProblems => new("Completed with problems", Tone.Warning),
        OperationStatus.Canceled => new("Stopped part-way", Tone.Warning),
        OperationStatus.JournalFailed => new("Stopped by a journal error", Tone.Danger),
        OperationStatus.Damaged => new("Journal damaged", Tone.Danger),
        OperationStatus.Recovered => new("Interrupted, then checked", Tone.Warning),
        _ => new("Unrecognised status", Tone.Neutral),
    };

    /// <summary>A truthful sentence describing an operation's outcome.</summary>
    public static string OperationExplanation(OperationStatus status) => status switch
    {
        OperationStatus.InProgress =>
            "Another Tidy run (in another window, or the command line) is writing this operation's journal right now. Refresh when it has finished.",
        OperationStatus.Interrupted =>
            "Tidy stopped before it recorded how this operation ended, for example because the computer lost power. " +
            "Some files may have moved and others not. Choose Check now: Tidy looks where each file really is and " +
            "records it. Checking moves no files.",
        OperationStatus.Completed => "Every selected file was moved.",
        OperationStatus.CompletedWithProblems => "Some files were moved; the others were left untouched. Each file says why.",
        OperationStatus.Canceled =>
            "The operation was stopped part-way. The files listed as moved were moved; the others were not touched.",
        OperationStatus.JournalFailed =>
            "The operation stopped because its journal could not be written. The files listed as moved were moved; " +
            "Tidy checks any file whose outcome was not recorded.",
        OperationStatus.Damaged =>
            "This operation's journal file is damaged, so Tidy cannot rely on it and will not undo it. " +
            "The files are wherever the operation left them.",
        OperationStatus.Recovered =>
            "Tidy stopped unexpectedly during this operation. Afterwards it checked where each file really was; " +
            "each file says what was found.",
        _ => "This operation has a status this version of Tidy does not recognise. Do not assume its files were moved.",
    };

    /// <summary>The label and severity for an operation's undo state.</summary>
    public static StatusLabel UndoLabel(UndoState state) => state switch
    {
        UndoState.NotUndone => new("Not undone", Tone.Neutral),
        UndoState.PartiallyUndone => new("Partly undone", Tone.Warning),
        UndoState.Undone => new("Undone", Tone.Info),
        UndoState.NothingToUndo => new("Nothing to undo", Tone.Neutral),
        UndoState.Interrupted => new("Undo interrupted, needs checking", Tone.Danger),
        _ => new("Undo state unrecognised", Tone.Neutral),
    };
}
