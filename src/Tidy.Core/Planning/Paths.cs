namespace Tidy.Core.Planning;

/// <summary>The one place a path is built.</summary>
/// <remarks>
/// Source and destination paths are produced here so that every caller builds them the same way.
/// </remarks>
internal static class Paths
{
    /// <summary>A direct child of a folder, such as a source file or a category folder.</summary>
    internal static string Join(string folder, string name) =>
        folder.EndsWith('\\') ? folder + name : folder + '\\' + name;

    /// <summary>An entry within a category folder, optionally under a subfolder.</summary>
    /// <remarks>
    /// A move without a subfolder is expressed by a <see langword="null"/> <paramref name="subfolder"/>; the entry then
    /// sits directly in the category folder.
    /// </remarks>
    internal static string Join(string folder, string? subfolder, string name) =>
        subfolder is null ? Join(folder, name) : Join(Join(folder, subfolder), name);
}
