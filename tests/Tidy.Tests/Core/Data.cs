/*
 * Builds test inputs through the real EntryDescriber and Planner rather than by hand, so core
 * tests see records shaped as the product makes them. Every file is described against the same
 * fixed NTFS Root, with size 5 and an identity derived only from its name.
 */
using System.Security.Cryptography;
using System.Text;
using Tidy.Contracts;
using Tidy.Core.Planning;
using Tidy.Core.Platform;

namespace Tidy.Tests.Core;

/// <summary>Records and plans built through the planner, for the core's tests.</summary>
internal static class Data
{
    internal static readonly RootFolder Root = new()
    {
        Path = @"C:\Users\me\Downloads", VolumeSerialNumber = "1234ABCD", FolderId = new string('a', 32), FileSystem = "NTFS",
    };

    /// <summary>
    /// The file id is the MD5 of the name as 32 lowercase hex characters, so the same name always
    /// gives the same id and different names give different ones; size and time are fixed.
    /// </summary>
    internal static FileIdentity Identity(string name) =>
        new(Root.VolumeSerialNumber, Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(name))), 5,
            new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero));

    internal static FileRecord File(string name, uint attributes = 0, TidyOptions? options = null) =>
        EntryDescriber.Describe(new FolderEntry { Name = name, Kind = EntryKind.File, Attributes = attributes, SizeBytes = 5, Identity = Identity(name) },
            Root, options ?? new TidyOptions());

    /// <summary>Every category folder missing, except those given.</summary>
    internal static Dictionary<FileCategory, SubfolderInfo> Subfolders(params (FileCategory Category, SubfolderInfo Info)[] given)
    {
        // Each category starts as Missing, named after its enum member, with an empty
        // case-insensitive name set; the given entries then replace theirs.
        var subfolders = Enum.GetValues<FileCategory>().ToDictionary(category => category,
            category => new SubfolderInfo(SubfolderState.Missing, category.ToString(), new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
        foreach (var (category, info) in given)
        {
            subfolders[category] = info;
        }
        return subfolders;
    }

    internal static SubfolderInfo Existing(string name, params string[] names) =>
        new(SubfolderState.Folder, name, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The same options go to both File and Planner.Build; subfolders default to all missing,
    /// access to empty, and the plan's time is always the Unix epoch.
    /// </summary>
    internal static TidyPlan Plan(TidyOptions options, IEnumerable<string> names, Dictionary<FileCategory, SubfolderInfo>? subfolders = null,
        Dictionary<string, AccessCheck>? access = null) =>
        Planner.Build(Root, options, [.. names.Select(name => File(name, options: options))], subfolders ?? Subfolders(),
            access ?? [], DateTimeOffset.UnixEpoch);
}
