namespace Tidy.Presentation.Services;

/// <summary>
/// Lets the user choose a folder from a folder dialog.
/// </summary>
public interface IFolderPickerService
{
    /// <returns>The selected folder path, or <c>null</c> when cancelled.</returns>
    string? PickFolder(string? initialDirectory);
}
