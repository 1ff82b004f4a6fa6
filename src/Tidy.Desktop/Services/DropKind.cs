/*
 * Says what a drag payload carries: files or folders dropped from the shell, or nothing Tidy can use.
 */
namespace Tidy.Desktop.Services;

internal enum DropKind
{
    None,
    FileDrop,
}
