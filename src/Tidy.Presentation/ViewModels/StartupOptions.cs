/*
 * Turns the command-line arguments into startup options: a first argument that is present and not
 * blank becomes the folder, and anything else returns the shared Default with no folder.
 */
using System;
using System.Collections.Generic;

namespace Tidy.Presentation.ViewModels;

/// <summary>The only startup convention Tidy supports: one machine path, optional.</summary>
public sealed record StartupOptions(string? Folder = null)
{
    public static StartupOptions Default { get; } = new();

    public static StartupOptions Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        if (arguments.Count <= 0 || string.IsNullOrWhiteSpace(arguments[0]))
        {
            return Default;
        }

        // Extra arguments are ignored.
        return new StartupOptions(arguments[0]);
    }
}
