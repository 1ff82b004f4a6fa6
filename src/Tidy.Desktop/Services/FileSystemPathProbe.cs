/*
 * Classifies a path as present, absent or unreachable. Blank or relative paths count as
 * unreachable without touching the disk. Otherwise the path is normalised and the attributes of
 * its long-path form are read: success means present, a not-found exception means absent, and
 * other I/O, access, argument or format errors mean unreachable.
 */
using System.IO;
using Tidy.Presentation.Services;

namespace Tidy.Desktop.Services;

// Probes whether a path exists, and classifies the result. Unlike File.Exists, GetAttributes tells a
// missing path apart from one that could not be reached.
internal sealed class FileSystemPathProbe : IPathProbe
{
    public PathPresence Probe(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return PathPresence.Unknown;
        }

        try
        {
            _ = File.GetAttributes(ExtendedLength(Path.GetFullPath(path)));
            return PathPresence.Present;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return PathPresence.Absent;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return PathPresence.Unknown;
        }
    }

    /// <summary>Prefixes \\?\ (or \\?\UNC\ for shares) so paths longer than MAX_PATH can be probed;
    /// a path that already carries the prefix is returned unchanged. The prefix turns off
    /// normalisation, so the path given must already be normalised.</summary>
    internal static string ExtendedLength(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }

        // For example, \\server\share\a becomes \\?\UNC\server\share\a, and C:\x becomes \\?\C:\x.
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }
}
