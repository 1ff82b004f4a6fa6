/*
 * Called first thing at start, before any DLL is loaded on demand: from then on Windows looks for
 * DLLs only in System32, so a DLL of the same name placed next to Tidy or in the current folder
 * is never loaded in its place.
 */
using System.ComponentModel;
using Tidy.Windows.Interop;

namespace Tidy.Windows;

public static class NativeLibraryPolicy
{
    public static void RestrictToSystem32()
    {
        if (!Kernel32.SetDefaultDllDirectories(Kernel32.LoadLibrarySearchSystem32))
        {
            throw new Win32Exception();
        }
    }
}
