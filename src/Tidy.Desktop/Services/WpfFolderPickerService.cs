/*
 * Shows the system folder picker, owned by whichever window the owner delegate returns when it is
 * called. Returns the chosen folder, or null when the dialog is cancelled.
 */
using System.IO;
using Microsoft.Win32;
using Tidy.Presentation.Services;

namespace Tidy.Desktop.Services;

// Opens the system folder dialog, starting in the given folder when that is a full path.
internal sealed class WpfFolderPickerService(Func<System.Windows.Window?> owner) : IFolderPickerService
{
    public string? PickFolder(string? initialDirectory)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder to organise",
            Multiselect = false,
            ValidateNames = true,
        };
        // Empty or relative start folders are ignored, so the dialog opens in its default
        // location.
        if (!string.IsNullOrEmpty(initialDirectory) && Path.IsPathFullyQualified(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // ShowDialog returns bool?, and only an explicit true counts as a choice.
        return dialog.ShowDialog(owner()) == true ? dialog.FolderName : null;
    }
}
