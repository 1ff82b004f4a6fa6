/*
 * Validates a plan in two layers: FindProblem checks the plan as a whole and then walks its moves
 * in order. For each move marked Ready, it calls FindMoveProblem, which checks that move against
 * the naming, classification, collision and path rules. Every check returns a plain-language
 * problem string, or null when the plan passes, and the first failure found ends validation. Moves
 * that are not Ready are checked only for completeness and a unique identifier, and they stay out
 * of the duplicate source and destination sets.
 */
using System.Text.RegularExpressions;
using Tidy.Contracts;
using Tidy.Core.Rules;

namespace Tidy.Core.Planning;

/// <summary>
/// Checks that a plan is one Tidy could have made. A plan is never trusted until it passes here.
/// </summary>
internal static partial class PlanValidation
{
    /// <summary>
    /// Returns the first problem found, or null if there is none. A plan with exactly maximumMoves
    /// moves still passes.
    /// </summary>
    internal static string? FindProblem(TidyPlan plan, int maximumMoves)
    {
        // The null checks come first so that every later check can dereference these members
        // without guarding again.
        if (plan.Root is null || plan.Options is null || plan.Moves is null || plan.Folders is null || plan.Skipped is null ||
            plan.PlanId is null || plan.Folders.Any(folder => folder?.Name is null || folder.Path is null) ||
            plan.Skipped.Any(item => item is null))
        {
            return "The plan is incomplete.";
        }
        // FolderId must be exactly 32 lowercase hex characters, so an uppercase hex id fails
        // IsHex.
        if (string.IsNullOrWhiteSpace(plan.Root.Path) || !IsHex(plan.Root.FolderId, 32) ||
            string.IsNullOrEmpty(plan.Root.VolumeSerialNumber) || plan.Root.FileSystem is null)
        {
            return "The plan does not identify the folder it was made for.";
        }
        // Enum.IsDefined rejects a number cast to the enum that has no named member.
        if (!Enum.IsDefined(plan.Options.OnCollision))
        {
            return "The plan's options are not ones Tidy knows.";
        }
        if (plan.Moves.Count > maximumMoves)
        {
            return "The plan has more moves than Tidy applies at once.";
        }

        // Identifiers are compared case-sensitively. Source names and folder-plus-name
        // destinations ignore case, so Ready moves to Photos\A.jpg and photos\a.jpg count as a
        // clash.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in plan.Moves)
        {
            if (entry?.Source?.Name is null || entry.Source.Path is null || entry.Concerns is null ||
                entry.Concerns.Any(concern => concern?.Detail is null) ||
                entry.DestinationFolder is null || entry.DestinationName is null || entry.DestinationPath is null || entry.Reason is null)
            {
                return "The plan has an incomplete move.";
            }
            // An identifier is m followed by four or five digits, as in m0042. Add runs last, so
            // an ill-formed identifier is never recorded, and a repeated one fails even when its
            // move is not Ready.
            if (entry.MoveId is null || !MoveIdPattern().IsMatch(entry.MoveId) || !identifiers.Add(entry.MoveId))
            {
                return "The plan has a move without a unique, well-formed identifier.";
            }

            var problem = entry.Readiness == MoveReadiness.Ready ? FindMoveProblem(plan, entry) : null;
            if (problem is not null)
            {
                return $"Move {entry.MoveId} {problem}";
            }

            // Recording happens only after the move passes its own checks. Because of the
            // short-circuit, a duplicate source never adds its destination.
            if (entry.Readiness == MoveReadiness.Ready && (!sources.Add(entry.Source.Name) ||
                !destinations.Add(entry.DestinationFolder + @"\" + entry.DestinationName)))
            {
                return $"Move {entry.MoveId} has the same source or destination as another move.";
            }
        }

        return null;
    }

    /// <summary>
    /// Called only for Ready moves, after FindProblem has confirmed that plan.Root and plan.Options
    /// are non-null, which is why the null-forgiving operators here hold.
    /// </summary>
    private static string? FindMoveProblem(TidyPlan plan, PlannedMove move)
    {
        var source = move.Source;
        var options = plan.Options!;
        if (!NamePolicy.IsSafeComponent(source.Name) || !NamePolicy.IsSafeComponent(move.DestinationName))
        {
            return "uses a name that is not a single, ordinary file name.";
        }
        // Hidden files are eligible only when the options include them; system files, skipped
        // entries and names that ClassificationRules reports as transient never are.
        if (source.Kind != EntryKind.File || source.SkipReason is not null || source.IsSystem ||
            (source.IsHidden && !options.IncludeHidden) || ClassificationRules.TransientKind(source.Name) is not null)
        {
            return "moves something that is not an eligible file.";
        }

        var classification = ClassificationRules.Classify(source.Name);
        var category = classification.Category;
        // The move's category must equal the one computed from the source name, and an
        // unclassified file may move only when MoveUnclassified is set.
        if (move.Category != category || (classification.Basis == ClassificationBasis.NoMatchingRule && !options.MoveUnclassified))
        {
            return "does not match the classification rules.";
        }

        var folderCategory = ClassificationRules.CategoryOfFolder(move.DestinationFolder);
        if (folderCategory != category)
        {
            return "does not go to its category's folder.";
        }

        // A changed name is accepted only under RenameWithSuffix, and only when it is one
        // of the names IsSuffixOf generates.
        if (!string.Equals(move.DestinationName, source.Name, StringComparison.Ordinal))
        {
            if (options.OnCollision != CollisionPolicy.RenameWithSuffix || !IsSuffixOf(move.DestinationName, source.Name))
            {
                return "renames the file in a way Tidy would not.";
            }
        }

        var identity = source.Identity;
        // The identity needs a 32-character lowercase hex file id, a volume serial and a size that
        // is not negative.
        if (identity is null || !IsHex(identity.FileId, 32) || string.IsNullOrEmpty(identity.VolumeSerialNumber) || identity.SizeBytes < 0)
        {
            return "does not identify the file to move.";
        }
        if (!string.Equals(identity.VolumeSerialNumber, plan.Root!.VolumeSerialNumber, StringComparison.Ordinal))
        {
            return "names a file on a different volume.";
        }
        // Both paths are compared ordinally with ones rebuilt by Paths.Join from the root, so the
        // stored paths must match that join exactly, case included.
        if (!string.Equals(source.Path, Paths.Join(plan.Root.Path, source.Name), StringComparison.Ordinal) ||
            !string.Equals(move.DestinationPath, Paths.Join(plan.Root.Path, move.DestinationFolder, move.DestinationName), StringComparison.Ordinal))
        {
            return "shows paths that differ from the move it describes.";
        }

        return null;
    }

    /// <summary>Whether the destination is one of the names RenameWithSuffix produces, counters 2 to 99.</summary>
    private static bool IsSuffixOf(string destination, string source)
    {
        // Tries each counter in turn, making at most 98 calls to WithSuffix, so a name with
        // counter 100 or higher is rejected.
        for (var counter = 2; counter <= Planner.MaximumSuffix; counter++)
        {
            if (string.Equals(destination, NamePolicy.WithSuffix(source, counter), StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Accepts only 0-9 and a-f, because char.IsAsciiHexDigitLower rejects uppercase letters.
    /// </summary>
    private static bool IsHex(string? value, int length) => value is not null && value.Length == length && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// With both anchors, m1234 and m12345 match, while m123, M1234 and m1234x do not.
    /// </summary>
    [GeneratedRegex("^m[0-9]{4,5}$", RegexOptions.CultureInvariant)]
    private static partial Regex MoveIdPattern();
}
