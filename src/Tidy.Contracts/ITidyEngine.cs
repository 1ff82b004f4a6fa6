using System;
using System.Threading;
using System.Threading.Tasks;
using Tidy.Contracts;

namespace Tidy.Contracts;

/// <summary>
/// Scan, plan, apply, undo, history, and recovery operations.
/// </summary>
/// <remarks>
/// Each function returns results in the same order it accepted its inputs, so a result can be paired with the operation that produced it.
/// Apply and Undo operations are performed one at a time. Undo runs the UI's queue one operation at a time.
/// A user action that ends all current operations must also stop any Undo that is in progress; see the operation lifecycle.
/// Recovery for an operation in progress may process only a subset of the operations listed earlier in the operation journal if
/// progress is interrupted when the app stops. The recovered operation journal is the source of truth.
/// </remarks>
public interface ITidyEngine
{
    /// <summary>
    /// Searches a folder for files and records the current status of each file found.
    /// </summary>
    /// <param name="request">A folder already identified as approved for this operation; it is not searched if it is not approved.</param>
    /// <param name="cancellationToken">Stop both the search for files and the classification process.</param>
    /// <param name="progress">Reports live progress for the search and classification process.</param>
    Task<ScanResult> ScanAsync(ScanRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a list of moves with the target name, collision rule, and reasons.
    /// </summary>
    Task<PlanResult> PlanAsync(PlanRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Performs the moves on a previously saved plan.</summary>
    Task<ApplyResult> ApplyAsync(ApplyRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Returns the files from a operation to their original locations, if still safe; work is recorded in the operation journal.</summary>
    Task<UndoResult> UndoAsync(UndoRequest request, IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Past operations recorded by the app.</summary>
    Task<HistoryResult> GetHistoryAsync(HistoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes unfinished work from the operation journal. If the database is not available, recovery follows the operation journal and then rebuilds the database.
    /// Undo and recovery of the same file may not occur at the same time; refuse one and process the other when work resumes.
    /// </summary>
    Task<RecoveryResult> RecoverAsync(IProgress<TidyProgress>? progress = null, CancellationToken cancellationToken = default);
}
