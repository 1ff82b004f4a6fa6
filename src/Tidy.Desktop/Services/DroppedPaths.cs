/*
 * Provides two reads of a drag payload. Peek reports whether it carries the file-drop format, and
 * Read returns the dropped paths. Both treat a null payload, a missing format or an exception from
 * the data object as nothing dropped.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Tidy.Desktop.Services;

/// <summary>Reads a drag-and-drop payload into plain values. Every accessor swallows the exceptions an
/// unusual data object might raise and answers <see cref="DropKind.None"/> or null instead.</summary>
internal static class DroppedPaths
{
    public static DropKind Peek(IDataObject? data)
    {
        try
        {
            return data is not null && data.GetDataPresent(DataFormats.FileDrop)
                ? DropKind.FileDrop
                : DropKind.None;
        }
        catch (Exception exception) when (exception is COMException or ExternalException or InvalidOperationException)
        {
            return DropKind.None;
        }
    }

    public static IReadOnlyList<string>? Read(IDataObject? data)
    {
        try
        {
            return data is not null && data.GetDataPresent(DataFormats.FileDrop)
                && data.GetData(DataFormats.FileDrop) is string[] paths ? paths : null;
        }
        catch (Exception exception)
            when (exception is COMException or ExternalException or OutOfMemoryException or InvalidOperationException)
        {
            return null;
        }
    }
}
