using Tidy.Contracts;

namespace Tidy.Cli;

internal static partial class TidyApp
{
    // A run that finished gives 0. A run that did not finish gives 5, a cancelled run gives
    // 130, and a run whose journal failed gives 6. Any other status is a refusal: a refusal
    // that kept the run from starting gives 3, and every other refusal gives 4.
    internal static int ExitCodeFor(RunStatus status, RejectionReason? rejection) => status switch
    {
        RunStatus.Completed or RunStatus.NothingToDo => ExitCodes.Success,
        RunStatus.CompletedWithProblems => ExitCodes.Partial,
        RunStatus.Canceled => ExitCodes.Cancelled,
        RunStatus.JournalFailed => ExitCodes.JournalFailed,
        _ => rejection switch
        {
            RejectionReason.FolderUnavailable or RejectionReason.FolderNotAllowed or
            RejectionReason.JournalUnavailable or RejectionReason.OperationNotFound =>
                ExitCodes.CouldNotStart,
            _ => ExitCodes.Refused,
        },
    };
}
