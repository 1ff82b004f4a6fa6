/*
 * Defines the data shapes and status vocabularies passed between the app and the processing core,
 * with no behavior except TidyProgress.Fraction. A scan yields FileRecord entries, each with a
 * required Classification and, for plain files, a FileIdentity that can be compared later to
 * detect changes. The enums label entry kinds, skip reasons, categories, and the outcomes of
 * planning, moving, undo, journaling and recovery. Fraction returns null unless Total is above
 * zero, and clamps the ratio: Completed 3 of Total 4 gives 0.75, while 5 of 4 gives 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tidy.Contracts;

/// <summary>
/// The record of one file or folder that was found.
/// Serves both listing and classification.
/// </summary>
public sealed record FileRecord
{
    /// <summary>
    /// Name, Path, Kind and Classification are required, so every record carries them, including
    /// folders and skipped entries; the compiler rejects an object initializer that leaves one out.
    /// </summary>
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required EntryKind Kind { get; init; }

    // Available for files only; null for folders and special entries.
    public long? SizeBytes { get; init; }
    /// <summary>
    /// FileIdentity holds SizeBytes and LastWriteUtc as non-nullable values, so an identity can
    /// only be built once both of these nullable fields are known.
    /// </summary>
    public DateTimeOffset? LastWriteUtc { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }

    // Advisory metadata. Do not drive decisions alone.
    public uint Attributes { get; init; }
    /// <summary>
    /// These flags are stored separately from the raw Attributes bits and from the Hidden and
    /// System skip reasons, so whoever builds a record must keep them consistent.
    /// </summary>
    public bool IsHidden { get; init; }
    public bool IsSystem { get; init; }
    public bool IsReadOnly { get; init; }

    // Null for special entries, folders, and symbolic links.
    public FileIdentity? Identity { get; init; }

    // Present even when Skipped is true; preserves file type category and explains the route.
    public required Classification Classification { get; init; }

    // Why the file was skipped, if it was; null if it was classified and ready.
    public SkipReason? SkipReason { get; init; }

    // Free text for FolderInvalid, SkippedInaccessible, and similar; null otherwise.
    public string? Detail { get; init; }
}

/// <summary>
/// Stable properties of a scanned file, used to confirm it has not changed before planning or moving.
/// </summary>
public sealed record FileIdentity(
    string VolumeSerialNumber,
    string FileId,
    long SizeBytes,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// How a file is grouped in a plan, with explanation of the result.
/// </summary>
public sealed record Classification
{
    /// <summary>
    /// Because both members are required, even a skipped file keeps a category; when Basis is
    /// NoMatchingRule, the category is the others folder, FileCategory.Other.
    /// </summary>
    public required FileCategory Category { get; init; }
    public required ClassificationBasis Basis { get; init; }

    // The current extension; null if Basis is not FileNameExtension.
    public string? Extension { get; init; }

    // A stable identifier for the rule or mapping that produced the result, e.g. "extension-map:v1".
    public required string RuleId { get; init; }

    // A short string a user can read, e.g. "unrecognized file type (.zyzt), sent to the others folder".
    public required string Explanation { get; init; }
}

/// <summary>
/// Progress shared by scanning, planning, and moving. Numbers are facts; how they are shown is the app's business.
/// </summary>
public sealed record TidyProgress(
    TidyStage Stage,
    int Completed = 0,
    int? Total = null,
    string? CurrentItem = null)
{
    /// <summary>Current progress as 0 to 1 if the total is known; otherwise null. Values are limited to 0 to 1.</summary>
    public double? Fraction => Total is > 0 ? Math.Clamp(Completed / (double)Total.Value, 0, 1) : null;
}

/// <summary>
/// Version shared between the app and the processing core.
/// </summary>
public static class TidyContract
{
    /// <summary>
    /// Version is a compile-time const, so its value is copied into each assembly that references
    /// it when that assembly is built; changing it means rebuilding both the app and the core.
    /// </summary>
    public const int Version = 1;
}

/// <summary>
/// Members take the values 0 to 6 in declaration order, so reordering them changes their numbers
/// wherever those numbers are stored.
/// </summary>
public enum FileCategory
{
    Documents,
    Images,
    Videos,
    Audio,
    Archives,
    Installers,
    /// <summary>
    /// This is the catch-all category paired with ClassificationBasis.NoMatchingRule.
    /// </summary>
    Other,
}

/// <summary>
/// What is contained in a folder and what it is not allowed to contain.
/// </summary>
public enum EntryKind
{
    /// <summary>
    /// File is value 0, so an EntryKind that is never set reads as a plain file.
    /// </summary>
    File,
    Folder,
    SymbolicLink,
    Junction,
    CloudPlaceholder,
    OtherReparsePoint,
    Unknown,  // A reparse point whose type could not be identified.
}

public enum SkipReason
{
    /// <summary>
    /// FileRecord holds SkipReason as nullable, and null means ready, so no member here stands for
    /// not skipped.
    /// </summary>
    Folder,
    Link,
    CloudFile,
    ReparsePoint,
    Hidden,
    System,
    InProgressDownload,
    TemporaryFile,
    Unclassified,
    UnsupportedName,
    Inaccessible,
}

/// <summary>
/// The basis for a category. The others folder means the basis could not identify a type.
/// </summary>
public enum ClassificationBasis
{
    FileNameExtension,  // An entry in the extension mapping.
    NoMatchingRule,  // No entry matched.
}

/// <summary>
/// undoState: NothingToUndo means there was nothing moved to undo, or everything had already been undone.
/// Interrupted means the undo was stopped; see the error message and the run history.
/// NotUndone means the run was loaded; PartiallyUndone means some work remains; Undone means all moved files returned.
/// </summary>
public enum UndoState
{
    /// <summary>
    /// NotUndone is value 0, the default for an unset UndoState.
    /// </summary>
    NotUndone,
    PartiallyUndone,
    Undone,
    NothingToUndo,
    Interrupted,
}

/// <summary>
/// Status of opening a folder or checking an approval.
/// </summary>
public enum FolderStatus
{
    /// <summary>
    /// Ok is value 0, so a FolderStatus that is never assigned reads as success.
    /// </summary>
    Ok,
    NotFound,
    AccessDenied,
    NotAFolder,
    InvalidPath,
    NotAllowed,
    UnsupportedLocation,
    UnsupportedFileSystem,
    TooManyItems,
    Failed,
}

public enum CollisionPolicy
{
    Skip,  // Leave the file unchanged if the target exists.
    RenameWithSuffix,  // Save the file with a new name.
}

public enum MoveReadiness
{
    /// <summary>
    /// Ready is value 0, so a readiness that is never set counts as ready.
    /// </summary>
    Ready,
    Blocked,
}

/// <summary>
/// How an operation ended, or where it is now.
/// </summary>
public enum OperationStatus
{
    /// <summary>
    /// InProgress is value 0, the default for an unset OperationStatus.
    /// </summary>
    InProgress,  // A move is being prepared; if the app or device stops, recovery uses the operation journal.
    Interrupted,  // The app, device, or operation ended before finishing; the operation journal is the source of truth.
    Completed,  // Prepared and the source checkout ended in the database.
    CompletedWithProblems,  // Completed, with some problems or items not moved.
    Canceled,  // The user stopped all operations before any file was moved.
    JournalFailed,  // The journal could not be recorded; no file is moved.
    Damaged,  // The record left a state we could not track; recovery stops.
    Recovered,  // Recovery finished; the result depends on what was found.
}

public enum ConcernCode
{
    /// <summary>
    /// Several members parallel TidyProblem members, such as DestinationExists and TargetExists,
    /// but the two are distinct types, so converting between them needs an explicit mapping.
    /// </summary>
    DestinationExists,
    RenamedToAvoidCollision,
    ConflictsWithAnotherMove,
    DestinationFolderUnsafe,
    DestinationFolderUnavailable,
    AccessDenied,
    InUse,
}

/// <summary>
/// State retained for each item in an operation.
/// </summary>
public enum MoveState
{
    /// <summary>
    /// NotAttempted is value 0, so items start in this state by default.
    /// </summary>
    NotAttempted,
    Started,
    Succeeded,
    Failed,
    Interrupted,
    ReconciledMoved,
    ReconciledNotMoved,
    ReconciledMissing,
}

/// <summary>
/// Reason for an item in the plan being rejected.
/// </summary>
// Use SkipReason instead of skipped when including or excluding a file from a plan; the classification is kept on the file.
public enum TidyProblem
{
    /// <summary>
    /// FileChanged is the problem that a FileIdentity comparison can detect.
    /// </summary>
    FileMissing,
    FileChanged,
    FileInUse,
    AccessDenied,
    TargetExists,
    TargetFolderUnsafe,
    TargetFolderUnavailable,
    UnsupportedEntry,
    NotSameVolume,
    ConflictsWithAnotherMove,
    Failed,
}

public enum JournalStatus
{
    /// <summary>
    /// Ok is value 0, so an unset JournalStatus reads as available.
    /// </summary>
    Ok,
    NotFound,
    Unavailable,
}

/// <summary>
/// Stages in a run.
/// </summary>
public enum TidyStage
{
    /// <summary>
    /// Scanning is value 0, the default stage.
    /// </summary>
    Scanning,
    Planning,
    Recovering,
    Applying,
    Undoing,
}

/// <summary>
/// Reason an apply step is refused.
/// </summary>
// Example: the plan is stale, the folder is not on the approval list, or another operation is already underway.
public enum RejectionReason
{
    /// <summary>
    /// Each member names one refusal for a step; PlanIdMismatch and UnsupportedPlanVersion concern
    /// the plan given, not the files.
    /// </summary>
    PlanIdMismatch,
    UnsupportedPlanVersion,
    InvalidPlan,
    UnknownMove,
    MoveNotReady,
    FolderUnavailable,
    FolderChanged,
    FolderNotAllowed,
    AnotherOperationRunning,
    JournalUnavailable,
    OperationNotFound,
    OperationDamaged,
}

/// <summary>
/// How a run ended.
/// </summary>
// Completed means nothing persistent remains to report. CompletedWithProblems means there are persistent results or recorded notes.
public enum RunStatus
{
    /// <summary>
    /// Completed, CompletedWithProblems, Canceled and JournalFailed share names with
    /// OperationStatus members but not numbers, since Completed is 0 here and 2 there, so convert
    /// between the two types by name, not by casting.
    /// </summary>
    Completed,
    CompletedWithProblems,
    NothingToDo,
    Canceled,  // The user stopped all operations before any file was moved.
    Rejected,
    JournalFailed,
}
