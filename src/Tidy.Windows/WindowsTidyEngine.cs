/*
 * Builds the engine both programs use: the Windows file system, and the journal in the folder
 * given or, when none is, in the per-user folder Tidy\Journal under the local application data.
 * A journal folder that cannot be made or used is reported as InvalidOperationException.
 */
using Tidy.Contracts;
using Tidy.Core;
using Tidy.Core.Journal;

namespace Tidy.Windows;

public static class WindowsTidyEngine
{
    public static ITidyEngine Create(string? journalDirectory, TimeProvider? time)
    {
        var directory = journalDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Tidy", "Journal");
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new InvalidOperationException($"The journal folder {DisplayText.Escape(directory, 300)} cannot be used: {exception.Message}", exception);
        }

        return new TidyEngine(new WindowsFileSystem(), new JournalStore(Path.GetFullPath(directory), time), time ?? TimeProvider.System);
    }
}
