/*
 * Reports a clipboard write as true or false, leaving callers to show a failed copy.
 */
namespace Tidy.Presentation.Services;

/// <summary>
/// Copies text to the system clipboard.
/// </summary>
public interface IClipboardService
{
    bool TrySetText(string text);
}
