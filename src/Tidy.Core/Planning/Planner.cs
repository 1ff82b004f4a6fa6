/*
 * Builds one immutable tidy plan from the examined file records. Records are taken in ordinal name
 * order, and those already skipped or found unreadable or missing go to the skipped list. The rest
 * become candidates. Candidates are first grouped to find case-only collisions, and per-category
 * sets of claimed names let FreeName avoid clashes between renamed files. Each candidate then
 * becomes one PlannedMove carrying its concerns, and the folder list covers only categories that
 * received moves. Last, the identifier is computed over the finished plan and set on a copy.
 */
using System.Globalization;
using Tidy.Contracts;
using Tidy.Core.Platform;
using Tidy.Core.Rules;

namespace Tidy.Core.Planning;

/// <summary>
/// Decides where each examined file belongs and what — if anything — would stop that. The result is
/// a single immutable <see cref="TidyPlan"/>.
///
/// Two files in one folder cannot have names that differ only in case, because Windows compares
/// names without regard to case. So files called <c>Madrid.jpg</c> and <c>madrid.JPG</c> would both
/// be sent to the same place. When that happens neither is moved. Guessing between two names
/// somebody else chose could look like an accident, so the conflict is shown and waits for a
/// decision.
/// </summary>
internal static class Planner
{
    /// <summary>
    /// Suffixes run from 2 up to this value, so at most 98 alternative names are tried for one
    /// file.
    /// </summary>
    internal const int MaximumSuffix = 99;

    /// <summary>
    /// Every category a candidate carries must be a key of subfolders, or the indexers below throw.
    /// The access dictionary is keyed by file name, and a file with no entry counts as Ok.
    /// </summary>
    internal static TidyPlan Build(
        RootFolder root,
        TidyOptions options,
        IReadOnlyList<FileRecord> items,
        IReadOnlyDictionary<FileCategory, SubfolderInfo> subfolders,
        IReadOnlyDictionary<string, AccessCheck> access,
        DateTimeOffset createdUtc)
    {
        var skipped = new List<FileRecord>();
        var candidates = new List<(FileRecord Record, FileCategory Category)>();
        // The ordinal sort fixes the order of moves and their identifiers: "B.txt" comes before
        // "a.txt" because uppercase letters sort first. The same order decides which file claims a
        // free suffix first.
        foreach (var item in items.OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            if (item.SkipReason is not null)
            {
                skipped.Add(item);
                continue;
            }

            // A missing probe result means no problem was found. Failed and Missing are turned
            // into skips here, so they never reach the concern checks further down.
            var permission = access.TryGetValue(item.Name, out var found) ? found : new AccessCheck(AccessCheckStatus.Ok);
            if (permission.Status is AccessCheckStatus.Failed or AccessCheckStatus.Missing)
            {
                // The file cannot be examined now (or has gone), so it is skipped. Where the probe
                // gave its own detail, that detail is kept.
                skipped.Add(item with
                {
                    SkipReason = SkipReason.Inaccessible,
                    Detail = permission.Status is AccessCheckStatus.Missing
                        ? "The file disappeared while the plan was being made."
                        : permission.Detail ?? "The file could not be examined while the plan was being made.",
                });
                continue;
            }

            candidates.Add((item, item.Classification.Category));
        }

        // Groups candidates by category and name, ignoring case. Every name in a group larger than
        // one is doomed, so both Madrid.jpg and madrid.JPG in one category are blocked, not just
        // one of them.
        var doomed = candidates
            .GroupBy(candidate => (candidate.Category, candidate.Record.Name), CategoryNameComparer.Instance)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Select(candidate => candidate.Record.Name))
            .ToHashSet(StringComparer.Ordinal);

        // Holds, per category, the names the candidates already carry, ignoring case. FreeName
        // avoids these so a renamed file cannot take the name of another file heading to the same
        // folder.
        var claimed = candidates
            .GroupBy(candidate => candidate.Category)
            .ToDictionary(
                group => group.Key,
                group => group.Select(candidate => candidate.Record.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));

        var moves = new List<PlannedMove>();
        foreach (var (record, category) in candidates)
        {
            var subfolder = subfolders[category];
            // An existing folder keeps its actual name, casing included. Otherwise the rule's
            // default folder name is used.
            var folderName = subfolder.State == SubfolderState.Folder
                ? subfolder.ActualName
                : ClassificationRules.FolderName(category);
            var concerns = new List<PlanConcern>();
            var destinationName = record.Name;

            // A destination that is not a regular folder, or that could not be opened, blocks the move.
            switch (subfolder.State)
            {
                case SubfolderState.Unsafe:
                    concerns.Add(new PlanConcern(
                        ConcernCode.DestinationFolderUnsafe,
                        true,
                        subfolder.Detail ?? $"Something other than a regular folder is named {folderName}, so nothing will be moved into it."));
                    break;
                case SubfolderState.Unavailable:
                    concerns.Add(new PlanConcern(
                        ConcernCode.DestinationFolderUnavailable,
                        true,
                        subfolder.Detail ?? $"The {folderName} folder could not be opened or listed."));
                    break;
            }

            // This check comes before the occupied-name check, so a case-only collision is never
            // resolved by renaming, even under RenameWithSuffix.
            if (doomed.Contains(record.Name))
            {
                concerns.Add(new PlanConcern(
                    ConcernCode.ConflictsWithAnotherMove,
                    true,
                    $"Another file whose name differs only in case would go to the same place in {folderName}; neither is moved."));
            }
            else if (subfolder.Names.Contains(record.Name))
            {
                // The escaped name is used only in messages. The destination name itself stays
                // unescaped.
                var wantedName = DisplayText.Escape(record.Name, 200);
                // Only RenameWithSuffix looks for a free name. Under any other policy free stays null, so
                // the move is blocked as DestinationExists, and the message wording depends on
                // the policy.
                var free = options.OnCollision == CollisionPolicy.RenameWithSuffix
                    ? FreeName(record.Name, subfolder.Names, claimed[category])
                    : null;
                if (free is not null)
                {
                    destinationName = free;
                    // Recording the chosen name means a later file in the same category cannot be
                    // given the same suffixed name.
                    claimed[category].Add(free);
                    concerns.Add(new PlanConcern(
                        ConcernCode.RenamedToAvoidCollision,
                        false,
                        $"{folderName} already has a file named {wantedName}, so this one will be named {DisplayText.Escape(free, 200)}."));
                }
                else
                {
                    concerns.Add(new PlanConcern(
                        ConcernCode.DestinationExists,
                        true,
                        options.OnCollision == CollisionPolicy.RenameWithSuffix
                            ? $"{folderName} already has a file named {wantedName}, and no free name with a suffix was found. Nothing will be overwritten."
                            : $"{folderName} already has a file named {wantedName}. Nothing will be overwritten, so this file stays where it is."));
                }
            }

            // Access problems found by the probe are attached here. A file in use does not block,
            // because it may be closed before the plan is applied.
            if (access.TryGetValue(record.Name, out var permission))
            {
                // AccessDenied blocks the move, while InUse is only a warning.
                if (permission.Status == AccessCheckStatus.AccessDenied)
                {
                    concerns.Add(new PlanConcern(
                        ConcernCode.AccessDenied,
                        true,
                        permission.Detail ?? "Windows denies the permission needed to move this file."));
                }
                else if (permission.Status == AccessCheckStatus.InUse)
                {
                    concerns.Add(new PlanConcern(
                        ConcernCode.InUse,
                        false,
                        permission.Detail ?? "Another program has the file open. If it still does when the plan is applied, the file will not be moved."));
                }
            }

            // Non-blocking concerns such as RenamedToAvoidCollision or InUse leave the move Ready.
            var blocked = concerns.Any(concern => concern.Blocking);
            // The identifier is built from the count before the add, so the first move is m0001
            // and the twelfth is m0012. The invariant culture fixes the digits used. Concerns are
            // listed blocking first, and OrderByDescending keeps their original order within each
            // group.
            moves.Add(new PlannedMove
            {
                MoveId = $"m{(moves.Count + 1).ToString("D4", CultureInfo.InvariantCulture)}",
                Source = record,
                Category = category,
                DestinationFolder = folderName,
                DestinationName = destinationName,
                DestinationPath = Paths.Join(root.Path, folderName, destinationName),
                Reason = category == FileCategory.Other
                    ? "No rule recognises the file, and unclassified files go to Other because that option was chosen."
                    : record.Classification.Explanation,
                Readiness = blocked ? MoveReadiness.Blocked : MoveReadiness.Ready,
                Concerns = [.. concerns.OrderByDescending(concern => concern.Blocking)],
            });
        }

        // Folders are listed only for categories with at least one move, blocked moves included.
        // They are sorted by the category's enum order.
        var folders = moves
            .Select(move => move.Category)
            .Distinct()
            .Order()
            .Select(category => PlannedFolderFor(root, category, subfolders[category]))
            .ToList();

        var plan = new TidyPlan
        {
            ContractVersion = TidyContract.Version,
            PlanId = string.Empty,
            CreatedUtc = createdUtc,
            Root = root,
            Options = options,
            Folders = folders,
            Moves = moves,
            Skipped = skipped,
        };
        // The digest is computed over the plan while PlanId is still empty. The result is then set
        // on a copy, leaving the rest of the plan unchanged.
        return plan with { PlanId = PlanDigest.Compute(plan) };
    }

    /// <summary>
    /// Chooses the folder name the same way the move loop does, so a folder entry and its moves
    /// share one name. Exists is true only for the Folder state.
    /// </summary>
    private static PlannedFolder PlannedFolderFor(RootFolder root, FileCategory category, SubfolderInfo info)
    {
        var name = info.State == SubfolderState.Folder
            ? info.ActualName
            : ClassificationRules.FolderName(category);
        return new PlannedFolder
        {
            Category = category,
            Name = name,
            Path = Paths.Join(root.Path, name),
            Exists = info.State == SubfolderState.Folder,
            Problem = info.State switch
            {
                SubfolderState.Unsafe => new PlanConcern(
                    ConcernCode.DestinationFolderUnsafe,
                    true,
                    info.Detail ?? $"Something other than a regular folder is named {name}."),
                SubfolderState.Unavailable => new PlanConcern(
                    ConcernCode.DestinationFolderUnavailable,
                    true,
                    info.Detail ?? $"The {name} folder could not be opened or listed."),
                _ => null,
            },
        };
    }

    /// <summary>
    /// Returns the first suffixed name that passes NamePolicy.IsSafeComponent and is neither in the
    /// destination folder nor claimed by another candidate. It returns null when every suffix from
    /// 2 to MaximumSuffix fails.
    /// </summary>
    private static string? FreeName(string name, IReadOnlySet<string> existing, HashSet<string> claimed)
    {
        for (var suffix = 2; suffix <= MaximumSuffix; suffix++)
        {
            var candidate = NamePolicy.WithSuffix(name, suffix);
            if (NamePolicy.IsSafeComponent(candidate) && !existing.Contains(candidate) && !claimed.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares a category and a file name the way Windows compares names, so that two files whose
    /// names differ only in case are recognised as going to the same place.
    /// </summary>
    private sealed class CategoryNameComparer : IEqualityComparer<(FileCategory, string)>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every grouping.
        /// </summary>
        internal static readonly CategoryNameComparer Instance = new();

        public bool Equals((FileCategory, string) x, (FileCategory, string) y) =>
            x.Item1 == y.Item1 && StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);

        /// <summary>
        /// The name's hash ignores case to agree with Equals. That way Madrid.jpg and madrid.JPG
        /// land in the same group.
        /// </summary>
        public int GetHashCode((FileCategory, string) obj) =>
            HashCode.Combine(obj.Item1, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
    }
}
