/*
 * Describes one folder entry as a plan record, and decides whether the entry stays out of the plan
 * and how that is explained. Describe classifies regular files by name, asks Skip for a reason and
 * message, and copies the entry's facts into the record. Skip first rejects every non-file kind,
 * then tests the file's own properties in a fixed order, and returns an empty reason only when the
 * file may be moved.
 */
using Tidy.Contracts;
using Tidy.Core.Platform;
using Tidy.Core.Rules;

namespace Tidy.Core.Planning;

/// <summary>Turns a <see cref="FolderEntry"/> into the <see cref="FileRecord"/> it is part of the plan as.</summary>
/// <remarks>
/// A skipped entry is still returned, with its <see cref="SkipReason"/> and reasoning set. That is how a file that
/// was left out of a run is explained rather than merely counted.
/// </remarks>
internal static class EntryDescriber
{
    /// <summary>
    /// Bit masks tested against the entry's attribute word, both for the record's flags and for the
    /// system and hidden checks in Skip.
    /// </summary>
    private const uint Hidden = 0x2;
    private const uint System = 0x4;
    private const uint ReadOnly = 0x1;

    internal static FileRecord Describe(FolderEntry entry, RootFolder root, TidyOptions options)
    {
        // Only regular files are classified; every other kind carries a null classification, as
        // well as a null size and identity below.
        var classification = entry.Kind == EntryKind.File ? ClassificationRules.Classify(entry.Name) : null;
        // The skip decision is made from the raw entry, not from the record being built, so the
        // two must read the same attribute bits.
        var (skip, detail) = Skip(entry, classification, options);

        return new FileRecord
        {
            Name = entry.Name,
            Path = Paths.Join(root.Path, entry.Name),
            Kind = entry.Kind,
            SizeBytes = entry.Kind == EntryKind.File ? entry.SizeBytes : null,
            LastWriteUtc = entry.LastWriteUtc,
            CreatedUtc = entry.CreatedUtc,
            Attributes = entry.Attributes,
            IsHidden = (entry.Attributes & Hidden) != 0,
            IsSystem = (entry.Attributes & System) != 0,
            IsReadOnly = (entry.Attributes & ReadOnly) != 0,
            Identity = entry.Kind == EntryKind.File ? entry.Identity : null,
            Classification = classification,
            SkipReason = skip,
            Detail = detail
        };
    }

    /// <summary>
    /// Decides whether an entry stays out of the plan, and why. The order is deliberate: structural reasons (what the
    /// entry <em>is</em>) are checked before choice reasons (how Tidy is configured), so the explanation names the
    /// real cause rather than a policy setting that would not have mattered.
    /// </summary>
    private static (SkipReason? Reason, string? Detail) Skip(FolderEntry entry, Classification? classification, TidyOptions options)
    {
        // Each entry kind listed here returns at once with a fixed reason, so attributes, names
        // and options are never examined for it.
        switch (entry.Kind)
        {
            case EntryKind.Folder:
                // A folder whose name matches one of Tidy's category folders gets a message that
                // names that category.
                return (SkipReason.Folder,
                        ClassificationRules.CategoryOfFolder(entry.Name) is { } category
                            ? $"This is Tidy's {ClassificationRules.FolderName(category)} folder. Folders are not entered or moved."
                            : "Folders are not entered or moved.");

            case EntryKind.SymbolicLink:
            case EntryKind.Junction:
                return (SkipReason.Link,
                        "Links are not followed or moved, so nothing outside this folder can be affected.");

            case EntryKind.CloudPlaceholder:
                return (SkipReason.CloudFile,
                        "This is a cloud file managed by its sync provider; Tidy leaves it where it is.");

            case EntryKind.OtherReparsePoint:
                return (SkipReason.ReparsePoint,
                        "This entry is a special file-system object (a reparse point) that Tidy does not move.");

            // The listing's own detail is preferred when present; otherwise a generic message is
            // used.
            case EntryKind.Unknown:
                // Say what the listing actually saw rather than a generic message, when there is a detail.
                return (SkipReason.Inaccessible, entry.Detail ?? "This entry could not be examined.");
        }

        // A system file is left alone without asking.
        if ((entry.Attributes & System) != 0)
            return (SkipReason.System,
                    "The file is marked as a system file; Windows or another program relies on it being here.");

        // A name Windows cannot handle on plain paths: naming the actual cause is kinder than a generic reason.
        var unsupported = NamePolicy.WhyUnsupported(entry.Name);
        // The checks run in this order: system attribute, unsupported name, transient name,
        // hidden, missing identity, unclassified. For example, a hidden system file is reported as
        // System whether or not hidden files are included.
        if (unsupported is not null)
            return (SkipReason.UnsupportedName, unsupported);

        // In-progress downloads and application lock files: another program owns them.
        if (ClassificationRules.TransientKind(entry.Name) is { } transient)
        {
            // Any transient kind other than InProgressDownload gets the temporary or lock-file
            // wording.
            var detail = transient == SkipReason.InProgressDownload
                ? "The name marks a download that is still in progress or was left incomplete."
                : "The name marks a temporary or lock file that another program may still be using.";
            return (transient, detail);
        }

        // Hidden is a choice, not a hazard.
        if ((entry.Attributes & Hidden) != 0 && !options.IncludeHidden)
            return (SkipReason.Hidden, "The file is hidden, and hidden files were not included.");

        // No identity means no way to verify the file has not changed before it is moved, which Tidy will not do.
        if (entry.Identity is null)
            return (SkipReason.Inaccessible, entry.Detail ?? "The file's identity could not be read, so a move could not be verified.");

        // Only a NoMatchingRule classification counts as unclassified, and it is skipped only when
        // MoveUnclassified is off; with it on, the file enters the plan.
        if (classification is not null && classification.Basis == ClassificationBasis.NoMatchingRule && !options.MoveUnclassified)
            return (SkipReason.Unclassified, "No rule recognises the file, and unclassified files stay where they are.");

        // A null reason means the file is part of the plan and will be moved.
        return (null, null);
    }
}
