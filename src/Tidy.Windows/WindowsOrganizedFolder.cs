/*
 * Wraps one organised folder so that it can be listed, checked and changed only through open
 * Windows handles, never through re-parsed paths. The root handle and a cache of subfolder handles
 * are opened once, and every later step works relative to them: listing, subfolder checks, access
 * probes, moves, lookups and removals. A move reopens the file by name, proves it still matches
 * the recorded identity, renames that same handle into a subfolder handle without replacing
 * anything, then asks Windows where the file really went. If the file landed outside the intended
 * place, it is renamed back. Dispose releases every cached handle and then the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Tidy.Contracts;
using Tidy.Core;
using Tidy.Core.Platform;
using Tidy.Core.Rules;
using Tidy.Windows.Interop;

namespace Tidy.Windows;

/// <summary>
/// One organised folder, held open as a handle. The handles of the subfolders it
/// opens are held too, so files are found and moved relative to open folders
/// rather than by path.
/// </summary>
internal sealed class WindowsOrganizedFolder : IOrganizedFolder
{
    /// <summary>List the folder, pass through it and read its attributes.</summary>
    private const uint FolderAccessRights = Ntdll.FileReadAttributes | Ntdll.FileTraverse
        | Ntdll.FileListDirectory;

    /// <summary>
    /// Returned whenever no names could be gathered. It is case-insensitive like the real name
    /// sets, so callers see the same lookup rules either way.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Subfolder handles already opened and proven to be real directories, keyed
    /// case-insensitively. A later request for "photos" therefore reuses the handle opened for
    /// "Photos". Entries are added only by OpenSubfolder, dropped by RemoveEmptySubfolder, and
    /// released in Dispose.
    /// </summary>
    private readonly Dictionary<string, SafeFileHandle> _subfolders =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Handle of the organised folder. Every relative open in this class starts from it, and this
    /// object disposes it.
    /// </summary>
    private readonly SafeFileHandle _root;
    /// <summary>
    /// Chooses the share mode in FolderShare for subfolders opened later.
    /// </summary>
    private readonly FolderAccess _access;

    /// <summary>
    /// Where Windows says an open object really is. A property instead of an inline
    /// lookup so that another path can be supplied; by default it is read from the
    /// handle itself.
    /// </summary>
    internal Func<SafeFileHandle, string?> VerificationPath { private get; set; } = Handles.FinalPath;

    /// <summary>
    /// Takes ownership of the root handle: Dispose closes it, so the caller must not close or reuse
    /// it.
    /// </summary>
    internal WindowsOrganizedFolder(SafeFileHandle root, RootFolder identity, FolderAccess access)
    {
        _root = root;
        Root = identity;
        _access = access;
    }

    /// <summary>
    /// Read-only use lets other programs read and write the subfolders; otherwise
    /// deleting them is shared as well.
    /// </summary>
    private uint FolderShare => _access == FolderAccess.Read
        ? Ntdll.FileShareRead | Ntdll.FileShareWrite
        : Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete;

    /// <summary>
    /// Supplies the path and volume serial number that Move and Verify compare against.
    /// </summary>
    public RootFolder Root { get; }

    public EntryListing ListEntries(int limit, CancellationToken cancellationToken)
    {
        // The Win32 access-denied code. The status returned from Handles.List is treated as a
        // Win32 error, as its use with GetPInvokeErrorMessage shows.
        const int ErrorAccessDenied = 5;

        var entries = new List<Handles.ListedEntry>();
        if (!Handles.List(_root, limit, entries, out bool tooMany, out int status,
            cancellationToken))
        {
            return new EntryListing([], TooMany: false,
                status == ErrorAccessDenied ? FolderStatus.AccessDenied : FolderStatus.Failed,
                status == ErrorAccessDenied
                    ? "Windows denied permission to list the folder."
                    : "The folder could not be listed: " + Marshal.GetPInvokeErrorMessage(status));
        }

        // When the listing is too long, an empty list is returned with status Ok. Callers must
        // check TooMany rather than treat the result as an empty folder.
        if (tooMany)
        {
            return new EntryListing([], TooMany: true, FolderStatus.Ok, null);
        }

        var described = new List<FolderEntry>(entries.Count);
        foreach (var listed in entries)
        {
            // Checked between entries because Describe opens each regular file, which can be slow
            // in a large folder.
            cancellationToken.ThrowIfCancellationRequested();

            described.Add(Describe(listed));
        }

        return new EntryListing(described, TooMany: false, FolderStatus.Ok, null);
    }

    /// <summary>
    /// The attributes the enumeration returned are taken first. A regular file is
    /// then opened by its own name and read again, so its kind, size, times and
    /// identity come from the object itself.
    /// </summary>
    private FolderEntry Describe(Handles.ListedEntry listed)
    {
        var entry = new FolderEntry
        {
            Name = listed.Name,
            Kind = KindOf(listed.Attributes, listed.ReparseTag),
            Attributes = listed.Attributes,
            SizeBytes = listed.Size,
            LastWriteUtc = Handles.FromFileTime(listed.LastWriteTime),
            CreatedUtc = Handles.FromFileTime(listed.CreationTime),
        };
        // Only regular files are reopened. Directories, reparse points and cloud entries keep
        // their enumeration data and get no Identity.
        if (entry.Kind != EntryKind.File)
        {
            return entry;
        }

        // A stored name holding a slash, backslash, colon or NUL would be read as a path or stream
        // rather than a single entry when opened relative to the root, so the entry is marked
        // Unknown before any open.
        if (listed.Name.AsSpan().IndexOfAny("\\/:\0") >= 0)
        {
            return entry with
            {
                Kind = EntryKind.Unknown,
                Detail = "The entry's stored name is not a valid file name.",
            };
        }

        // Opened with read-attributes only and full sharing, so examining the file neither blocks
        // nor is blocked by programs that have it open. OpenReparsePoint keeps a link from being
        // followed, and NonDirectoryFile fails the open if a folder took the name.
        int opened = Ntdll.Open(_root, listed.Name, Ntdll.FileReadAttributes,
            Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete,
            Ntdll.FileOpen, Ntdll.FileOpenReparsePoint | Ntdll.FileNonDirectoryFile,
            out var handle, out _);
        using (handle)
        {
            if (opened < Ntdll.StatusSuccess)
            {
                // The entry keeps the enumeration's kind and data but gets no Identity, so nothing
                // later can prove it matches.
                return entry with { Detail = "The file could not be examined: " + Message(opened) };
            }

            if (Handles.Read(handle) is not { } facts)
            {
                return entry with
                {
                    Detail = "Windows could not report the file's identity.",
                };
            }

            // The kind is derived again from the handle's own attributes. A name that became a
            // link or folder since enumeration is classified by what it is now.
            var kind = KindOf(facts.Attributes, facts.ReparseTag);
            return entry with
            {
                Kind = kind,
                Attributes = facts.Attributes,
                SizeBytes = facts.Size,
                LastWriteUtc = facts.LastWriteUtc,
                CreatedUtc = facts.CreatedUtc,
                Identity = kind == EntryKind.File && !facts.DeletePending
                    ? facts.Identity
                    : null,
            };
        }
    }

    /// <summary>
    /// Reparse points are classified by their tag, then directories, then cloud or
    /// offline files; everything else is a regular file.
    /// </summary>
    private static EntryKind KindOf(uint attributes, uint reparseTag)
    {
        // The reparse check comes first because a junction also carries the directory attribute
        // and must not be treated as a plain directory.
        if ((attributes & Ntdll.FileAttributeReparsePoint) != 0)
        {
            return Handles.KindOfReparsePoint(reparseTag);
        }

        if ((attributes & Ntdll.FileAttributeDirectory) != 0)
        {
            return EntryKind.Folder;
        }

        return Handles.IsCloudOrOffline(attributes) ? EntryKind.CloudPlaceholder : EntryKind.File;
    }

    public SubfolderInfo InspectSubfolder(string name, int limit, CancellationToken cancellationToken)
    {
        // create is false, so inspecting never makes a folder. A Missing or Unsafe state is
        // passed straight to the caller with the name as given.
        var (folder, state, detail) = OpenSubfolder(name, create: false, out _);
        if (folder is null)
        {
            return new SubfolderInfo(state, name, EmptyNames, detail);
        }

        // The folder's stored spelling is reported; the caller's spelling is used
        // only when Windows cannot give it.
        string actual = Handles.StoredName(folder) ?? name;
        var names = new List<Handles.ListedEntry>();
        // A listing that stops at the limit counts as inaccessible. A partial name set could miss
        // a collision, so only a complete listing yields Folder.
        if (!Handles.List(folder, limit, names, out bool tooMany, out int status,
            cancellationToken) || tooMany)
        {
            return new SubfolderInfo(SubfolderState.Unavailable, actual, EmptyNames,
                tooMany
                    ? $"The {DisplayText.Escape(actual, 100)} folder holds too many "
                        + "entries for Tidy to check every name for collisions."
                    : $"The {DisplayText.Escape(actual, 100)} folder could not be "
                        + "listed: " + Marshal.GetPInvokeErrorMessage(status));
        }

        // Case-insensitive, matching Windows names: an existing "A.txt" collides with a planned
        // "a.txt".
        var existing = new HashSet<string>(from entry in names select entry.Name,
            StringComparer.OrdinalIgnoreCase);
        return new SubfolderInfo(SubfolderState.Folder, actual, existing, null);
    }

    public AccessCheck CheckMoveAccess(string name)
    {
        if (!NamePolicy.IsSafeComponent(name))
        {
            return new AccessCheck(AccessCheckStatus.Failed,
                "The name is not one Tidy moves.");
        }

        // The same rights a move needs from the file itself - deleting it under its
        // old name and reading it - so a file it could not move later is caught now.
        const uint FileAccessRights = Ntdll.Delete | Ntdll.FileReadAttributes;

        // Asks for delete and read-attributes, the rights Move later uses, while sharing
        // everything. The probe therefore fails only where permissions or another program's share
        // mode would also stop the move.
        int opened = Ntdll.Open(_root, name, FileAccessRights,
            Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete, Ntdll.FileOpen,
            Ntdll.FileOpenReparsePoint | Ntdll.FileNonDirectoryFile, out var handle, out _);
        // The handle is used only for its open status, so it is released at once, whether or not
        // the open succeeded.
        handle.Dispose();

        // Missing covers both an absent name and a file already being deleted. Any status not
        // named here becomes Failed with Windows' message.
        return opened switch
        {
            >= Ntdll.StatusSuccess => new AccessCheck(AccessCheckStatus.Ok, null),
            Ntdll.StatusAccessDenied or Ntdll.StatusCannotDelete =>
                new AccessCheck(AccessCheckStatus.AccessDenied,
                    "Windows denies the permission needed to move this file."),
            Ntdll.StatusSharingViolation or Ntdll.StatusFileLockConflict =>
                new AccessCheck(AccessCheckStatus.InUse,
                    "Another program has the file open. If it still does when the plan is "
                    + "applied, the file will not be moved."),
            Ntdll.StatusObjectNameNotFound or Ntdll.StatusObjectPathNotFound
                or Ntdll.StatusDeletePending or Ntdll.StatusFileDeleted =>
                new AccessCheck(AccessCheckStatus.Missing, null),
            _ => new AccessCheck(AccessCheckStatus.Failed,
                "The file could not be examined: " + Message(opened)),
        };
    }

    public SubfolderReady EnsureSubfolder(string name)
    {
        if (!NamePolicy.IsSafeComponent(name))
        {
            return new SubfolderReady
            {
                Ok = false,
                ActualName = name,
                Problem = TidyProblem.TargetFolderUnsafe,
                Detail = "The destination folder's name is not a single, ordinary folder name.",
            };
        }

        // OpenIf creates the folder when absent. A cached handle comes back with created false,
        // even if an earlier call created it.
        var (folder, state, detail) = OpenSubfolder(name, create: true, out bool created);
        if (folder is null)
        {
            return new SubfolderReady
            {
                Ok = false,
                ActualName = name,
                Problem = state == SubfolderState.Unsafe
                    ? TidyProblem.TargetFolderUnsafe
                    : TidyProblem.TargetFolderUnavailable,
                Detail = detail,
            };
        }

        // The folder keeps the spelling it has on disk - that is the name the
        // operation still knows to match afterwards.
        return new SubfolderReady
        {
            Ok = true,
            Created = created,
            ActualName = Handles.StoredName(folder) ?? name,
            FolderId = Handles.Read(folder) is { } facts ? facts.FileId : null,
        };
    }

    private (SafeFileHandle? Folder, SubfolderState State, string? Detail) OpenSubfolder(
        string name, bool create, out bool created)
    {
        created = false;
        // A cached handle is returned without reopening or re-checking it. Move re-proves the
        // target folder before renaming into it.
        if (_subfolders.TryGetValue(name, out var cached))
        {
            return (cached, SubfolderState.Folder, null);
        }

        // Checked after the cache lookup because the cache only ever holds names that passed this
        // test.
        if (!NamePolicy.IsSafeComponent(name))
        {
            return (null, SubfolderState.Unsafe,
                "The folder's name is not a single, ordinary folder name.");
        }

        string quoted = DisplayText.Escape(name, 100);
        // RootDirectory is the organised folder, so Windows resolves the name inside
        // it and never parses an absolute path for this volume.
        int status = Ntdll.Open(_root, name, FolderAccessRights, FolderShare,
            create ? Ntdll.FileOpenIf : Ntdll.FileOpen, Ntdll.FileOpenReparsePoint | Ntdll.FileDirectoryFile,
            out var folder, out created);
        // On failure the returned handle is still disposed. Not-found becomes Missing, a file in
        // the way becomes Unsafe, and anything else becomes Unavailable.
        if (status < Ntdll.StatusSuccess)
        {
            folder.Dispose();
            string detail = status switch
            {
                Ntdll.StatusObjectPathNotFound or Ntdll.StatusObjectNameNotFound =>
                    $"There is no {quoted} folder.",
                Ntdll.StatusNotADirectory => $"A file named {quoted} is where the folder would "
                    + "be, so nothing will be moved there.",
                Ntdll.StatusAccessDenied => $"Windows denied access to the {quoted} folder.",
                Ntdll.StatusSharingViolation => $"Another program is using the {quoted} folder in a "
                    + "way that prevents Tidy from using it.",
                Ntdll.StatusDeletePending => $"The {quoted} folder is being deleted.",
                _ => $"The {quoted} folder could not be opened: " + Message(status),
            };
            SubfolderState failed = status switch
            {
                Ntdll.StatusObjectPathNotFound or Ntdll.StatusObjectNameNotFound => SubfolderState.Missing,
                Ntdll.StatusNotADirectory => SubfolderState.Unsafe,
                _ => SubfolderState.Unavailable,
            };
            return (null, failed, detail);
        }

        // The object must be a real directory, not a reparse point: the path it
        // refers to could otherwise lead somewhere else by the time this folder's
        // handle is used for renames.
        var facts = Handles.Read(folder);
        if (facts is not { IsDirectory: true, IsReparsePoint: false })
        {
            folder.Dispose();
            // Reset because OpenIf may have just created this entry. The caller must not report a
            // folder creation for a handle that was rejected and closed.
            created = false;
            bool linked = facts is { IsReparsePoint: true };
            return (null, SubfolderState.Unsafe, linked
                ? $"{quoted} is a link, junction or cloud folder rather than a regular folder, " +
                    "so nothing will be moved into it."
                : $"{quoted} could not be confirmed to be a regular folder, so nothing will be " +
                    "moved into it.");
        }

        // Stored only after the directory and non-reparse checks pass, so every cached handle was
        // a real folder when it was opened.
        _subfolders[name] = folder;
        return (folder, SubfolderState.Folder, null);
    }

    /// <summary>
    /// The organised folder itself or one of its subfolders, by stored name. Names
    /// are stored relative to the organised folder; there are no paths to escape.
    /// </summary>
    private (SafeFileHandle? Folder, SubfolderState State, string? Detail) FolderOf(string? name) =>
        name is null ? (_root, SubfolderState.Folder, null)
            : OpenSubfolder(name, create: false, out _);

    public MoveAttempt Move(EntryLocation source, EntryLocation target,
        FileIdentity expected, bool allowHidden)
    {
        // Identity is compulsory: without it there is nothing to prove the reopened file is the
        // recorded one.
        ArgumentNullException.ThrowIfNull(expected);

        if (!NamePolicy.IsSafeComponent(source.Name) || !NamePolicy.IsSafeComponent(target.Name))
        {
            return MoveAttempt.Failed(TidyProblem.Failed,
                "The name is not a single, ordinary file name, so nothing was moved.");
        }

        // A null source folder means the organised folder itself. A named source folder that
        // cannot be opened is reported as missing or unusable, depending on whether Windows found
        // it at all.
        var (sourceFolder, sourceState, sourceDetail) = FolderOf(source.Folder);
        if (sourceFolder is null)
        {
            return MoveAttempt.Failed(TidyProblem.FileMissing,
                sourceState != SubfolderState.Missing
                    ? $"The {DisplayText.Escape(source.Folder!, 100)} folder is no longer " +
                        "a regular folder Tidy can use."
                    : $"The {DisplayText.Escape(source.Folder!, 100)} folder is gone, " +
                        "so the file is not where Tidy expects it.");
        }

        // The target folder is opened without creating it. EnsureSubfolder must have made it
        // earlier for the move to succeed.
        var (targetFolder, targetState, targetDetail) = FolderOf(target.Folder);
        if (targetFolder is null)
        {
            return MoveAttempt.Failed(targetState == SubfolderState.Unsafe
                ? TidyProblem.TargetFolderUnsafe : TidyProblem.TargetFolderUnavailable,
                targetDetail ?? "The target folder cannot be used.");
        }

        // Re-open the file by its stored name on the source folder's open object,
        // prove it is the one recorded, then rename that very handle.
        int status = Ntdll.Open(sourceFolder, source.Name,
            Ntdll.Delete | Ntdll.FileReadAttributes,
            Ntdll.FileShareRead,
            Ntdll.FileOpen, Ntdll.FileOpenReparsePoint | Ntdll.FileNonDirectoryFile,
            out var file, out _);
        using (file)
        {
            if (status < Ntdll.StatusSuccess)
            {
                file.Dispose();
                return OpenFailure(status);
            }

            // The checks run in order on the same open handle: special kinds, system or hidden
            // marks, pending deletion, identity, then volume. The file is renamed only if all of
            // them pass.
            if (Handles.Read(file) is not { } current)
            {
                return MoveAttempt.Failed(TidyProblem.Failed,
                    "Windows could not report the file's identity, so it was not moved.");
            }

            if (current.IsReparsePoint || current.IsDirectory)
            {
                return MoveAttempt.Failed(TidyProblem.UnsupportedEntry,
                    "The name now belongs to a link or another special entry, which Tidy does not move.");
            }

            // A system file is never moved. A hidden file is moved only when allowHidden is true.
            if ((current.Attributes & Ntdll.FileAttributeSystem) != 0
                || (!allowHidden && (current.Attributes & Ntdll.FileAttributeHidden) != 0))
            {
                return MoveAttempt.Failed(TidyProblem.UnsupportedEntry,
                    "The file is now marked as a system or hidden file, so it was not moved.");
            }

            if (current.DeletePending)
            {
                return MoveAttempt.Failed(TidyProblem.FileMissing,
                    "The file is being deleted.");
            }

            // When the identities differ, the out flag chooses the message: set means the same
            // file changed size or last-write time, clear means a different file now holds the
            // name.
            if (!Handles.Matches(current, expected, out bool sizeModified))
            {
                return MoveAttempt.Failed(TidyProblem.FileChanged,
                    sizeModified
                        ? "The file was changed (its size or last-write time differ) since Tidy "
                        + "recorded it, so it was not moved."
                        : "A different file now has this name, so it was not moved.");
            }

            // A move stays on the organised folder's volume, so it never copies the
            // file's bytes.
            if (!string.Equals(current.VolumeSerialNumber, Root.VolumeSerialNumber,
                StringComparison.Ordinal))
            {
                return MoveAttempt.Failed(TidyProblem.NotSameVolume,
                    "The file is on a different volume from the organised folder, so it was not moved.");
            }

            // The destination subfolder object is re-proved now and only a regular
            // folder is used: renaming into an object that became a link after it was
            // opened would make Windows move the file somewhere other than where Tidy
            // is asking to put it.
            if (Handles.Read(targetFolder) is not { IsDirectory: true, IsReparsePoint: false })
            {
                return MoveAttempt.Failed(TidyProblem.TargetFolderUnsafe,
                    "The target folder is no longer a regular folder, so nothing was moved into it.");
            }

            // The rename is made on the file's own handle into the target folder handle and never
            // replaces an entry. A name already present fails with a collision, which
            // RenameFailure reports as TargetExists.
            status = Ntdll.RenameNoReplace(file, targetFolder, target.Name);
            if (status < Ntdll.StatusSuccess)
            {
                return RenameFailure(status, target.Name);
            }

            // Verify runs while the file handle is still open, so a misplaced file can be renamed
            // back by the same handle.
            return Verify(file, sourceFolder, source.Name, targetFolder, target.Name);
        }
    }

    /// <summary>
    /// Windows is asked where it really put the file and where the target folder
    /// really is. If the file did not land under its new name in a folder inside the
    /// organised folder, it is put back under its old name.
    /// </summary>
    private MoveAttempt Verify(SafeFileHandle file, SafeFileHandle from, string sourceName,
        SafeFileHandle to, string targetName)
    {
        // Both paths come from the open handles, through VerificationPath, not from the names that
        // were asked for.
        var path = VerificationPath(file);
        string? actual = path is null ? null : FolderPaths.ForDisplay(path);
        var folderPath = VerificationPath(to);
        string? intended = folderPath is null ? null : FolderPaths.ForDisplay(folderPath);
        // The target must be the organised folder or lie under it. The separator stops a near
        // match: with Root.Path "D:\Docs", "D:\Docs\Pictures" passes but "D:\DocsOld" fails.
        bool intendedFolder = intended is not null
            && (string.Equals(intended, Root.Path, StringComparison.OrdinalIgnoreCase)
                || intended.StartsWith(Root.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        // The file must sit exactly at the target folder plus its new name. For example, target
        // "D:\Docs\Pictures" and name "a.jpg" require "D:\Docs\Pictures\a.jpg", compared without
        // regard to case.
        if (intendedFolder && actual is not null
            && string.Equals(actual, intended + Path.DirectorySeparatorChar + targetName, StringComparison.OrdinalIgnoreCase))
        {
            // A failed flush still counts as a move. The Detail text records that it may not have
            // reached the disk.
            bool flushed = FlushFolder(to);
            return new MoveAttempt
            {
                Moved = true,
                FinalPath = actual,
                Detail = flushed
                    ? null
                    : "Windows could not confirm that the move was written to the disk; after a "
                        + "power cut, recovery and undo check where the file really is.",
            };
        }

        // The file is not where Tidy asked for: put it back under the name it had
        // while its handle is still open.
        if (Ntdll.RenameNoReplace(file, from, sourceName) >= Ntdll.StatusSuccess)
        {
            // The flush result is ignored here because the attempt is reported as failed either
            // way.
            FlushFolder(from);
            return MoveAttempt.Failed(TidyProblem.TargetFolderUnsafe,
                "The target folder led somewhere other than expected, so the file was put "
                    + "straight back where it was.");
        }

        string detail = actual is null
            ? "Windows could not confirm the file's location after the rename, and the file could "
                + "not be put back. Check the original and destination folders before retrying."
            : "Windows reports the file at " + DisplayText.Escape(actual, 300)
                + ", not where Tidy meant to put it, and it could not be put back.";

        // Moved stays true because the file has left its source and could not be returned. Callers
        // must read Problem and FinalPath to find where it is.
        return new MoveAttempt
        {
            Moved = true,
            Problem = TidyProblem.TargetFolderUnsafe,
            FinalPath = actual,
            Detail = detail,
        };
    }

    /// <summary>
    /// Asks Windows to write the folder's metadata to disk, so that once a rename
    /// has returned, a power cut will not undo it.
    /// </summary>
    private static bool FlushFolder(SafeFileHandle folder)
    {
        // Flushing a directory needs a handle that may add files to it.
        int status = Ntdll.Open(folder, string.Empty,
            Ntdll.FileAddFile,
            Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete,
            Ntdll.FileOpen, Ntdll.FileOpenReparsePoint | Ntdll.FileDirectoryFile,
            out var folderHandle, out _);
        using (folderHandle)
        {
            // False if either the reopen or the flush fails. The temporary handle is always
            // closed.
            return status >= Ntdll.StatusSuccess && Kernel32.FlushFileBuffers(folderHandle);
        }
    }

    public LocateResult Locate(EntryLocation location, FileIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        if (!NamePolicy.IsSafeComponent(location.Name))
        {
            return new LocateResult(LocateStatus.Unknown,
                "The name is not a single, ordinary file name.");
        }

        // A missing folder means a missing file. Any other folder failure makes the file not
        // accessible.
        var (folder, state, detail) = FolderOf(location.Folder);
        if (folder is null)
        {
            return state != SubfolderState.Missing
                ? new LocateResult(LocateStatus.Unknown, detail)
                : new LocateResult(LocateStatus.Missing, null);
        }

        // NonDirectoryFile is left off, so a folder that took the name still opens and is reported
        // as Changed rather than as an open failure.
        int opened = Ntdll.Open(folder, location.Name, Ntdll.FileReadAttributes,
            Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete,
            Ntdll.FileOpen, Ntdll.FileOpenReparsePoint,
            out var handle, out _);
        using (handle)
        {
            // A file being deleted counts as missing, as in CheckMoveAccess and OpenFailure.
            bool absent = opened is Ntdll.StatusObjectPathNotFound or Ntdll.StatusObjectNameNotFound
                or Ntdll.StatusDeletePending or Ntdll.StatusFileDeleted;
            if (absent)
            {
                return new LocateResult(LocateStatus.Missing, null);
            }

            if (opened < Ntdll.StatusSuccess)
            {
                return new LocateResult(LocateStatus.Unknown, Message(opened));
            }

            if (Handles.Read(handle) is not { } facts)
            {
                return new LocateResult(LocateStatus.Unknown,
                    "Windows could not report the entry's identity.");
            }

            if (facts.IsDirectory || facts.IsReparsePoint)
            {
                return new LocateResult(LocateStatus.OtherFile, null);
            }

            // Matching gives Same. When the identities differ, the out flag separates a
            // modified file (Changed) from a different file under the name (OtherFile).
            return Handles.Matches(facts, expected, out bool sizeModified)
                ? new LocateResult(LocateStatus.Same, null)
                : sizeModified
                    ? new LocateResult(LocateStatus.Changed, null)
                    : new LocateResult(LocateStatus.OtherFile, null);
        }
    }

    public FolderRemoval RemoveEmptySubfolder(string name, string expectedFolderId)
    {
        if (!NamePolicy.IsSafeComponent(name))
        {
            return new FolderRemoval(FolderRemovalStatus.Failed,
                "The folder's name is not a single, ordinary folder name.");
        }

        // The cached open of this folder must not outlive its deletion.
        if (_subfolders.Remove(name, out var known))
        {
            known.Dispose();
        }

        // Opened afresh with delete access. The cached handle lacks it.
        int opened = Ntdll.Open(_root, name,
            Ntdll.Delete | Ntdll.FileReadAttributes,
            Ntdll.FileShareRead | Ntdll.FileShareWrite | Ntdll.FileShareDelete,
            Ntdll.FileOpen, Ntdll.FileOpenReparsePoint | Ntdll.FileDirectoryFile, out var folder, out _);
        using (folder)
        {
            // Only not-found counts as already gone. A folder pending deletion falls through to
            // Failed with Windows' message.
            bool gone = opened is Ntdll.StatusObjectPathNotFound or Ntdll.StatusObjectNameNotFound;
            if (gone)
            {
                return new FolderRemoval(FolderRemovalStatus.Missing, null);
            }

            if (opened < Ntdll.StatusSuccess)
            {
                return new FolderRemoval(FolderRemovalStatus.Failed, Message(opened));
            }

            // It must still be the folder the operation made - not a reparse point,
            // and not another folder a program put in its place.
            if (Handles.Read(folder) is not { } facts
                || facts.IsReparsePoint
                || !string.Equals(facts.FileId, expectedFolderId, StringComparison.Ordinal))
            {
                return new FolderRemoval(FolderRemovalStatus.Different, null);
            }

            // Windows refuses to mark a folder that still has entries, which becomes NotEmpty. An
            // emptied folder is the only kind this removes.
            opened = Ntdll.MarkForDeletion(folder);
            return opened switch
            {
                >= Ntdll.StatusSuccess => new FolderRemoval(FolderRemovalStatus.Removed, null),
                Ntdll.StatusDirectoryNotEmpty => new FolderRemoval(FolderRemovalStatus.NotEmpty, null),
                _ => new FolderRemoval(FolderRemovalStatus.Failed, Message(opened)),
            };
        }
    }

    /// <summary>
    /// Maps the status of the file reopen in Move. Any status not listed becomes Failed with
    /// Windows' message.
    /// </summary>
    private static MoveAttempt OpenFailure(int status)
    {
        return status switch
        {
            Ntdll.StatusObjectNameNotFound or Ntdll.StatusObjectPathNotFound
                or Ntdll.StatusDeletePending or Ntdll.StatusFileDeleted =>
                MoveAttempt.Failed(TidyProblem.FileMissing,
                    "The file is no longer where Tidy expects it."),
            Ntdll.StatusFileIsADirectory =>
                MoveAttempt.Failed(TidyProblem.UnsupportedEntry,
                    "A folder now has the file's name, so nothing was moved."),
            Ntdll.StatusSharingViolation or Ntdll.StatusFileLockConflict =>
                MoveAttempt.Failed(TidyProblem.FileInUse,
                    "Another program has the file open, so it was not moved."),
            Ntdll.StatusAccessDenied or Ntdll.StatusCannotDelete =>
                MoveAttempt.Failed(TidyProblem.AccessDenied,
                    "Windows denied the permission needed to move the file."),
            _ => MoveAttempt.Failed(TidyProblem.Failed,
                "The file could not be opened: " + Message(status)),
        };
    }

    private static MoveAttempt RenameFailure(int status, string targetName)
    {
        // Only failures of the forward rename come here. A failed put-back in Verify is reported
        // there.
        return status switch
        {
            Ntdll.StatusObjectNameCollision =>
                MoveAttempt.Failed(TidyProblem.TargetExists,
                    $"Something named {DisplayText.Escape(targetName, 200)} is already " +
                        "at the target. Nothing was overwritten."),
            Ntdll.StatusAccessDenied or Ntdll.StatusCannotDelete =>
                MoveAttempt.Failed(TidyProblem.AccessDenied,
                    "Windows denied the permission needed to move the file into the target folder."),
            Ntdll.StatusSharingViolation or Ntdll.StatusFileLockConflict =>
                MoveAttempt.Failed(TidyProblem.FileInUse,
                    "Another program is using the file or the target folder, so the file was not moved."),
            Ntdll.StatusNotSameDevice =>
                MoveAttempt.Failed(TidyProblem.NotSameVolume,
                    "The target is on a different volume, so the file was not moved."),
            Ntdll.StatusDeletePending =>
                MoveAttempt.Failed(TidyProblem.TargetFolderUnavailable,
                    "An entry with the target name is being deleted, so the file was not moved. Try again shortly."),
            _ => MoveAttempt.Failed(TidyProblem.Failed,
                "Windows could not move the file: " + Message(status)),
        };
    }

    private static string Message(int status)
    {
        // NT status codes have no direct message text, so the status is first turned into a Win32
        // error code, whose system message is then returned.
        return Marshal.GetPInvokeErrorMessage((int)Ntdll.RtlNtStatusToDosError(status));
    }

    public void Dispose()
    {
        // Cached subfolders are released before the root. After this, every method that opens
        // relative to _root is unusable.
        foreach (var handle in _subfolders.Values)
        {
            handle.Dispose();
        }

        _subfolders.Clear();
        _root.Dispose();
    }
}
