/*
 * Classifies a file by the extension of its name alone, names the category folders, and
 * recognises unfinished downloads and temporary or lock files by name. The extension is the text
 * from the last dot, when that dot is neither the first nor the last character, compared without
 * regard to case; a name with no extension, or one no rule lists, goes to Other.
 */
using Tidy.Contracts;

namespace Tidy.Core.Rules;

internal static class ClassificationRules
{
    /// <summary>The rule id of the extension map; a change to the map takes a new version.</summary>
    internal const string ExtensionMapRuleId = "extension-map:v1";

    /// <summary>The rule id for a name that no entry of the map matches.</summary>
    internal const string NoMatchRuleId = "no-matching-rule:v1";

    private static readonly Dictionary<string, FileCategory> Extensions = Map(
        (FileCategory.Documents, "pdf doc docx docm dot dotx odt rtf txt md csv tsv xls xlsx xlsm ods ppt pptx odp pages numbers key epub xps oxps"),
        (FileCategory.Images, "jpg jpeg jpe jfif png gif bmp tif tiff webp heic heif avif svg ico psd raw cr2 cr3 nef arw dng orf rw2"),
        (FileCategory.Videos, "mp4 m4v mov avi mkv wmv webm mpg mpeg 3gp flv mts m2ts"),
        (FileCategory.Audio, "mp3 wav flac aac m4a ogg oga opus wma aif aiff mid midi"),
        (FileCategory.Archives, "zip rar 7z tar gz tgz bz2 tbz2 xz txz zst cab iso img"),
        (FileCategory.Installers, "exe msi msix msixbundle appx appxbundle msp dmg pkg deb rpm apk"));

    /// <summary>Extensions of downloads a browser is still writing, or left unfinished.</summary>
    private static readonly HashSet<string> DownloadExtensions =
        new(["crdownload", "part", "partial", "download", "opdownload"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Extensions of temporary and lock files.</summary>
    private static readonly HashSet<string> TemporaryExtensions =
        new(["tmp", "temp", "lock", "lck", "swp"], StringComparer.OrdinalIgnoreCase);

    internal static Classification Classify(string name)
    {
        var extension = ExtensionOf(name);
        if (extension is not null && Extensions.TryGetValue(extension, out var category))
        {
            var shown = "." + extension.ToLowerInvariant();
            return new Classification
            {
                Category = category,
                Basis = ClassificationBasis.FileNameExtension,
                Extension = shown,
                RuleId = ExtensionMapRuleId,
                Explanation = $"Files ending in {shown} go to {FolderName(category)}.",
            };
        }

        return new Classification
        {
            Category = FileCategory.Other,
            Basis = ClassificationBasis.NoMatchingRule,
            RuleId = NoMatchRuleId,
            Explanation = extension is null
                ? "The name has no extension, so no rule recognises the file."
                : $"No rule recognises the {DisplayText.Escape("." + extension, 40)} extension.",
        };
    }

    /// <summary>The category whose folder has this name, ignoring case as Windows does; null for any other name.</summary>
    internal static FileCategory? CategoryOfFolder(string name)
    {
        foreach (var category in Enum.GetValues<FileCategory>())
        {
            if (string.Equals(FolderName(category), name, StringComparison.OrdinalIgnoreCase))
            {
                return category;
            }
        }

        return null;
    }

    /// <summary>The name of a category's folder inside the organised folder.</summary>
    internal static string FolderName(FileCategory category) => category switch
    {
        FileCategory.Documents => "Documents",
        FileCategory.Images => "Images",
        FileCategory.Videos => "Videos",
        FileCategory.Audio => "Audio",
        FileCategory.Archives => "Archives",
        FileCategory.Installers => "Installers",
        _ => "Other",
    };

    /// <summary>
    /// InProgressDownload or TemporaryFile when the name marks a file another program owns, such as
    /// <c>setup.exe.crdownload</c>, <c>~$report.docx</c> or <c>.~lock.sheet.ods#</c>; otherwise null.
    /// </summary>
    internal static SkipReason? TransientKind(string name)
    {
        var extension = ExtensionOf(name);
        if (extension is not null && DownloadExtensions.Contains(extension))
        {
            return SkipReason.InProgressDownload;
        }

        if (name.StartsWith("~$", StringComparison.Ordinal) || name.StartsWith(".~lock.", StringComparison.Ordinal) ||
            (extension is not null && TemporaryExtensions.Contains(extension)))
        {
            return SkipReason.TemporaryFile;
        }

        return null;
    }

    /// <summary>The extension without its dot, or null when the name has none.</summary>
    internal static string? ExtensionOf(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot > 0 && dot < name.Length - 1 ? name[(dot + 1)..] : null;
    }

    private static Dictionary<string, FileCategory> Map(params (FileCategory Category, string Extensions)[] groups)
    {
        var map = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, extensions) in groups)
        {
            foreach (var extension in extensions.Split(' '))
            {
                map.Add(extension, category);
            }
        }

        return map;
    }
}
