/*
 * Turns a path Windows reports for an open handle into the form people type and Tidy stores:
 * \\?\C:\Downloads becomes C:\Downloads, and \\?\UNC\server\share becomes \\server\share.
 */
namespace Tidy.Windows;

internal static class FolderPaths
{
    internal static string ForDisplay(string path) =>
        path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..]
        : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
        : path;
}
