/*
 * Supplies the Downloads path and read-only KnownFolder suggestions for the scan dialog.
 */
namespace Tidy.Presentation.Services;

/// <summary>
/// Well-known locations offered by the scan dialog.
/// </summary>
public interface IKnownFolders
{
    string Downloads { get; }
    IReadOnlyList<KnownFolder> Suggestions { get; }
}
