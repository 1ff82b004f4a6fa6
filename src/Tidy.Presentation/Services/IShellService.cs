namespace Tidy.Presentation.Services;

/// <summary>
/// Integrates with the operating system shell.
/// </summary>
public interface IShellService
{
    /// <summary>
    /// Reveals the path in the OS file manager and returns whether it was
    /// found.
    /// </summary>
    Task<bool> ShowInExplorerAsync(string path);
}
