/*
 * Declares the platform boundary the core works through. A file system opens a folder for read or
 * modify access, and the disposable folder handle it yields lists, inspects, checks, moves,
 * locates and removes entries. Outcomes are reported through result types and the status enums
 * below.
 */
using Tidy.Contracts;

namespace Tidy.Core.Platform;

public interface ITidyFileSystem
{
    FolderOpening OpenFolder(string path, FolderAccess access);
}

public interface IOrganizedFolder : IDisposable
{
    RootFolder Root { get; }
    EntryListing ListEntries(int limit, CancellationToken cancellationToken);
    SubfolderInfo InspectSubfolder(string name, int limit, CancellationToken cancellationToken);
    AccessCheck CheckMoveAccess(string name);
    SubfolderReady EnsureSubfolder(string name);
    /// <summary>
    /// The caller passes the identity it expects the source to have, so the move is tied to that
    /// same file and not just its name.
    /// </summary>
    MoveAttempt Move(EntryLocation source, EntryLocation target, FileIdentity expected, bool allowHidden);
    LocateResult Locate(EntryLocation location, FileIdentity expected);
    FolderRemoval RemoveEmptySubfolder(string name, string expectedFolderId);
}

public enum FolderAccess
{
    Read,
    Modify
}

public enum SubfolderState
{
    Missing,
    Folder,
    Unsafe,
    Unavailable
}

public enum AccessCheckStatus
{
    Ok,
    AccessDenied,
    InUse,
    Missing,
    Failed
}

public enum LocateStatus
{
    Same,
    Changed,
    OtherFile,
    Missing,
    Unknown
}

public enum FolderRemovalStatus
{
    Removed,
    NotEmpty,
    Missing,
    Different,
    Failed
}
