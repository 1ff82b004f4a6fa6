/*
 * The subcommands RunAsync dispatches; None falls through to a usage exit.
 */
namespace Tidy.Cli;

internal enum Command
{
    None,
    Scan,
    Plan,
    Apply,
    History,
    Show,
    Undo,
    Recover,
}
