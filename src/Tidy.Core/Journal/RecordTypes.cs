/*
 * Holds the fixed string tags for each kind of journal record: folder creation, the move phase and
 * its end, the undo phase, and removal of empty subfolders.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Tidy.Contracts;

namespace Tidy.Core.Journal;

internal static class RecordTypes
{
    internal const string Operation = "operation";
    internal const string FolderCreated = "folderCreated";
    /// <summary>
    /// Moves and undos each have their own matching set of started, succeeded, failed and
    /// reconciled tags.
    /// </summary>
    internal const string MoveStarted = "moveStarted";
    internal const string MoveSucceeded = "moveSucceeded";
    internal const string MoveFailed = "moveFailed";
    internal const string MoveReconciled = "moveReconciled";
    internal const string End = "end";
    internal const string UndoStarted = "undoStarted";
    internal const string UndoSucceeded = "undoSucceeded";
    internal const string UndoFailed = "undoFailed";
    internal const string UndoReconciled = "undoReconciled";
    internal const string FolderRemoved = "folderRemoved";
}
