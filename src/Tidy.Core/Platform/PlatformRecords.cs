/*
 * Holds the records the folder handle and the file system report through: one listed entry and the
 * listing of a folder, the place of an entry, the opening of a folder, and the outcomes of a
 * subfolder check, an access probe, ensuring a subfolder, a move, a locate and a folder removal.
 */
using Tidy.Contracts;

namespace Tidy.Core.Platform;

/// <summary>One entry of a folder listing: its name, kind and attributes, and for a regular file
/// its size, times and identity. <c>Detail</c> says what the listing saw when it could not examine the entry.</summary>
public sealed record FolderEntry
{
    public required string Name { get; init; }
    public required EntryKind Kind { get; init; }
    public uint Attributes { get; init; }
    public long? SizeBytes { get; init; }
    public DateTimeOffset? LastWriteUtc { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
    public FileIdentity? Identity { get; init; }
    public string? Detail { get; init; }
}

/// <summary>The outcome of <see cref="IOrganizedFolder.ListEntries"/>: the entries
/// found (at most the cap) plus whether the folder holds more. <see cref="Status"/> tells
/// whether the listing is complete; <c>Detail</c> is the reason when it is not.</summary>
public sealed record EntryListing(IReadOnlyList<FolderEntry> Entries, bool TooMany, FolderStatus Status = FolderStatus.Ok, string? Detail = null);

/// <summary>Outcome of <see cref="IOrganizedFolder.InspectSubfolder"/>.</summary>
public sealed record SubfolderInfo(SubfolderState State, string ActualName, IReadOnlySet<string> Names, string? Detail = null);

/// <summary>Outcome of <see cref="IOrganizedFolder.CheckMoveAccess"/>.</summary>
public sealed record AccessCheck(AccessCheckStatus Status, string? Detail = null);

/// <summary>Outcome of <see cref="IOrganizedFolder.EnsureSubfolder"/>.
/// Invariants: Ok => ActualName set; !Ok => Problem + Detail.
/// Created is true when THIS call created the folder (it did not exist at this path before).</summary>
public sealed record SubfolderReady
{
    /// <summary>True when the folder is present after the call.</summary>
    public required bool Ok { get; init; }

    /// <summary>True when this call created the folder (it did not exist before).</summary>
    public bool Created { get; init; }

    /// <summary>The on-disk name ensured (may differ in case from the requested name when a case-variant equivalent already existed).</summary>
    public required string ActualName { get; init; }

    /// <summary>
    /// Opaque id of THIS folder instance, recorded so undo can find exactly the folder it created.
    /// Null when the folder's identity could not be read.
    /// </summary>
    public string? FolderId { get; init; }

    /// <summary>Why ensuring failed (null when Ok).</summary>
    public TidyProblem? Problem { get; init; }

    /// <summary>Human-readable failure detail (null when Ok).</summary>
    public string? Detail { get; init; }
}

/// <summary>
/// Outcome of an atomic move into an already-resolved destination folder.
/// </summary>
public sealed record MoveAttempt
{
    /// <summary>Whether the item was moved into the destination folder.</summary>
    public required bool Moved { get; init; }
    /// <summary>The structured problem when the move failed (null when it succeeded).</summary>
    public TidyProblem? Problem { get; init; }
    /// <summary>Human-readable failure detail (null when the move succeeded).</summary>
    public string? Detail { get; init; }
    /// <summary>Absolute final path the moved item landed at.</summary>
    public string? FinalPath { get; init; }
    /// <summary>A failed attempt with the given problem and detail.</summary>
    public static MoveAttempt Failed(TidyProblem problem, string? detail) => new()
    { Moved = false, Problem = problem, Detail = detail };
}

/// <summary>Named result of a folder locate (not found is distinct from failure).</summary>
public sealed record LocateResult(LocateStatus Status, string? Detail = null);

/// <summary>Outcome of <see cref="IOrganizedFolder.RemoveEmptySubfolder"/>.</summary>
public sealed record FolderRemoval(FolderRemovalStatus Status, string? Detail = null);

/// <summary>Where an entry is: a subfolder of the organised folder by name, or the organised folder itself when
/// <c>Folder</c> is null, and the entry's name in it.</summary>
public sealed record EntryLocation(string? Folder, string Name);

/// <summary>Outcome of <see cref="ITidyFileSystem.OpenFolder"/>: the folder's status, a detail when it is not
/// <see cref="FolderStatus.Ok"/>, and the opened folder, which the caller disposes, only when it is.</summary>
public sealed record FolderOpening(FolderStatus Status, string? Detail = null, IOrganizedFolder? Folder = null);
