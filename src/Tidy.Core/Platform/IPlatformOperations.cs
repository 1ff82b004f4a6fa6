using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Tidy.Contracts;

namespace Tidy.Core.Platform;

/// <summary>
/// The full surface of filesystem/OS operations the engine needs.
/// The engine never touches the filesystem directly; every I/O goes through this
/// interface so it can be faked in tests and implemented for real per platform.
/// All paths are absolute. Implementations must NOT throw for expected per-file/
/// per-unit I/O failures — those are reported as structured results.
/// They only throw for bugs (e.g. an invalid relative path).
///
/// The interface is async-shaped so a native implementation (main-thread hop,
/// shell COM objects, filesystem watchers) fits without reshaping the engine.
/// Methods that wrap a synchronous call still return Task and take a
/// <see cref="CancellationToken"/> so long scans can be cancelled.
/// </summary>
public interface IPlatformOperations
{
    /// <summary>The user's Documents folder (absolute), where scanning starts.</summary>
    string DocumentsFolder { get; }

    /// <summary>What access, if any, Tidy currently has to the Documents folder.</summary>
    Task<AccessCheck> GetAccessStatusAsync(CancellationToken cancellationToken);

    /// <summary>Directly contained <b>files</b> of <paramref name="path"/> (non-recursive).
    /// <paramref name="path"/> must denote an existing directory. Directory entries are excluded,
    /// so only leaf <b>files</b> ever become move units; a package/bundle directory must never
    /// be planned or moved as one.</summary>
    IReadOnlyList<string> GetFiles(string path, CancellationToken cancellationToken);

    /// <summary>Like <see cref="GetFiles"/> but capped at <paramref name="limit"/> entries:
    /// returns at most that many and reports whether the folder holds more, so the engine's
    /// scan limit is enforced without first building the folder's whole file list.</summary>
    EntryListing GetEntriesCapped(string path, int limit, CancellationToken cancellationToken);

    /// <summary>The subfolder's on-disk names (at most one on case-insensitive filesystems, possibly
    /// more on case-sensitive ones) and a routing state.</summary>
    Task<SubfolderInfo> CheckSubfolderAsync(string parentPath, string name, CancellationToken cancellationToken);

    /// <summary>Ensure the subfolder exists. <see cref="SubfolderReady.ActualName"/> is the on-disk name;
    /// <see cref="SubfolderReady.FolderId"/> identifies the folder instance.</summary>
    Task<SubfolderReady> CreateSubfolderAsync(string parentPath, string name, CancellationToken cancellationToken);

    /// <summary>Atomic single-item move into an already-resolved destination folder. Never creates the
    /// destination folder, overwrites, or merges. The attempt carries the
    /// absolute final path of the moved file.</summary>
    Task<MoveAttempt> MoveItemsAsync(
        string sourcePath,
        string destinationFolderPath,
        string requestedChildName,
        bool caseSensitiveResolution,
        CancellationToken cancellationToken);

    /// <summary>Exact-case guard: check on disk that the directory's real enumerated name matches
    /// the expected one. Also used to detect a folder that was moved or renamed.</summary>
    Task<LocateResult> LocateAsync(string directoryPath, string expectedName, CancellationToken cancellationToken);

    /// <summary>Start watching a folder for external changes. Disposing the returned
    /// resource is what stops the watcher.</summary>
    IAsyncResource<IFilesystemWatcher> StartWatcher(string folderPath, CancellationToken cancellationToken);

    /// <summary>Attempt to delete the empty folder at <paramref name="path"/>. Returns a structured
    /// result — never throws for expected I/O failures.</summary>
    Task<FolderRemoval> RemoveEmptyFolderAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Hop onto the UI's main thread / dispatcher, needed before any STA COM work.
    /// Returns null when there is no dispatcher.
    /// </summary>
    IMainThreadInvoker? GetMainThreadInvoker();
}

/// <summary>An async operation whose lifetime the caller must eventually end. Disposing a resource
/// releases it (and any pending result) even if the caller never awaits <see cref="Task"/>.</summary>
/// <typeparam name="TResource">The started resource.</typeparam>
public interface IAsyncResource<TResource> : IAsyncDisposable where TResource : class
{
    /// <summary>The in-flight async operation; awaiting it yields the resource.</summary>
    Task<TResource> Task { get; }
}

/// <summary>
/// A filesystem watcher. <see cref="Changes"/> is the stream of raw changes, one per OS event.
/// <see cref="Overflowed"/> must be observed too: when it trips, the watcher has lost at least
/// one event, so the holder must <see cref="Stop"/> it and re-scan.
/// </summary>
public interface IFilesystemWatcher : IDisposable
{
    /// <summary>The raw changes, one per OS event.</summary>
    IAsyncEnumerable<FilesystemChange> Changes { get; }

    /// <summary>Completes (possibly with an error) when the watcher can no longer be trusted to
    /// report every change. The holder must then <see cref="Stop"/> it and re-scan the folder.</summary>
    Task Overflowed { get; }

    /// <summary>Stop watching.</summary>
    void Stop();
}

/// <summary>Dispatcher hop onto a specific thread. See
/// <see cref="IPlatformOperations.GetMainThreadInvoker"/>.</summary>
public interface IMainThreadInvoker
{
    /// <summary>Run <paramref name="action"/> on the target thread and complete when it has returned.</summary>
    Task InvokeAsync(Action action);

    /// <summary>Run <paramref name="func"/> on the target thread and return its result.</summary>
    Task<T> InvokeAsync<T>(Func<T> func);
}

