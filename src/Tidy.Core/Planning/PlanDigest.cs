/*
 * Builds a fixed-length hex fingerprint of a plan by writing a chosen set of its fields, in plan
 * order, as length-prefixed text lines and hashing that text with SHA-256. Compute walks the
 * header, the options, each folder and each move, and hands every record to Line, which owns the
 * encoding. Equal plans give equal digests only if their folders and moves come in the same order,
 * since nothing here sorts them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Tidy.Contracts;

namespace Tidy.Core.Planning;

/// <summary>A stable, content-derived identity for a plan.</summary>
/// <remarks>
/// The digest is computed over an explicit field list rather than over a serialized object model. It covers the
/// root the plan was made against, its options, its folders, and each move's source identity, name, and
/// destination. Concerns contribute only the codes of blocking ones, so rewording a warning does not change the
/// digest.
/// </remarks>
public static class PlanDigest
{
    public static string Compute(TidyPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // The capacity is only a sizing hint; a plan with many moves just makes the builder grow,
        // and the digest is unaffected.
        var text = new StringBuilder(256 + plan.Moves.Count * 256);
        // The contract version comes first, so the same moves under a different contract version
        // yield a different digest.
        Line(text, "tidy-plan", plan.ContractVersion.ToString(CultureInfo.InvariantCulture));
        Line(text, "root", plan.Root.Path, plan.Root.VolumeSerialNumber, plan.Root.FolderId, plan.Root.FileSystem);
        // The collision policy goes in as its enum member name, so renaming that member changes
        // every digest.
        Line(text, "options", plan.Options.IncludeHidden ? "1" : "0", plan.Options.MoveUnclassified ? "1" : "0",
             plan.Options.OnCollision.ToString());

        foreach (var folder in plan.Folders)
            Line(text, "folder", folder.Category.ToString(), folder.Name, folder.Path, folder.Exists ? "1" : "0",
                 folder.Problem?.Code.ToString() ?? "-");

        foreach (var move in plan.Moves)
        {
            // A move with no identity writes "-" for each of its five identity fields.
            var source = move.Source.Identity;
            // The last field is the comma-joined codes of blocking concerns only, and is the empty
            // string when there are none.
            Line(text, "move",
                move.MoveId, move.Source.Name, move.Source.Path,
                source?.VolumeSerialNumber ?? "-",
                source?.FileId ?? "-",
                source?.SizeBytes.ToString(CultureInfo.InvariantCulture) ?? "-",
                source?.LastWriteUtc.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? "-",
                move.Category.ToString(), move.DestinationFolder, move.DestinationName, move.DestinationPath,
                move.Readiness.ToString(),
                string.Join(',', move.Concerns.Where(concern => concern.Blocking).Select(concern => concern.Code.ToString())));
        }

        // The hashed bytes are the string's UTF-16 code units, not UTF-8, so changing the encoding
        // step would change every existing digest.
        var bytes = SHA256.HashData(MemoryMarshal.AsBytes(text.ToString().AsSpan()));
        // Only the first 16 of the 32 hash bytes are kept, giving 32 lowercase hex characters.
        return Convert.ToHexStringLower(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// Each record is its kind followed by "|length:value" per field and a newline; for example
    /// Line(text, "folder", "ab", "c") appends "folder|2:ab|1:c\n".
    /// </summary>
    private static void Line(StringBuilder text, string kind, params string[] fields)
    {
        text.Append(kind);
        foreach (var field in fields)
        {
            // A null field is written as length zero, so null and the empty string give the same
            // digest.
            var value = field ?? string.Empty;
            // Length-prefixing makes the encoding injective: ["ab","c"] and ["a","bc"] never collide.
            text.Append('|').Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }
        text.Append('\n');
    }
}
