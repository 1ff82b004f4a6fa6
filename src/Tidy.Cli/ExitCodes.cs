/*
 * Exit codes the tool returns; 130 marks a cancelled run and 2 a command-line usage error.
 */
namespace Tidy.Cli;

internal static class ExitCodes
{
    internal const int Success = 0;
    internal const int InternalError = 1;
    internal const int Usage = 2;
    internal const int CouldNotStart = 3;
    internal const int Refused = 4;
    internal const int Partial = 5;
    internal const int JournalFailed = 6;
    internal const int Cancelled = 130;
}
