/*
 * Puts text on the WPF clipboard; copy: true keeps the data on the clipboard after the app exits.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Tidy.Presentation.Services;

namespace Tidy.Desktop.Services;

// Puts plain text on the clipboard; a clipboard held by another process reports failure instead of throwing.
internal sealed class WpfClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        // Null text throws rather than reporting false.
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            Clipboard.SetDataObject(text, copy: true);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
