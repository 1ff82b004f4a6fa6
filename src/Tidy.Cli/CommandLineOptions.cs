/*
 * Holds the parsed command line as an immutable record that CommandLine builds up through 'with'
 * copies; members never set keep these defaults.
 */
using Tidy.Contracts;

namespace Tidy.Cli;

internal sealed record CommandLineOptions
{
    public Command Command { get; init; }
    public string? Target { get; init; }
    public bool Json { get; init; }
    public string? JournalDirectory { get; init; }
    public TidyOptions TidyOptions { get; init; } = new();
    public string? OutputFile { get; init; }
    public string? Approve { get; init; }
    public string? Folder { get; init; }
    public IReadOnlyList<string> MoveIds { get; init; } = Array.Empty<string>();
    public bool StopOnProblem { get; init; }
    /// <summary>
    /// Only treats any value other than 20 as an explicit --limit, so changing this default needs
    /// the same change there.
    /// </summary>
    public int Limit { get; init; } = 20;
    public bool Entries { get; init; }
    public bool ShowHelp { get; init; }
    public bool ShowVersion { get; init; }
}
