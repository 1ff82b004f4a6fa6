/*
 * Holds the text shown to users: a one-line usage string and a full help page that embeds the
 * version passed in. Nothing here parses or checks arguments, so every command, alias, option,
 * default and scope it describes must be kept in step with CommandLine by hand.
 */
namespace Tidy.Cli;

internal static class HelpText
{
    /// <summary>
    /// Full embeds this line, so editing it changes the help page too; it names the main command
    /// words only, not the preview and dry-run aliases.
    /// </summary>
    internal const string Usage = "Usage: tidy <scan|plan|apply|history|show|undo|recover> [options]";

    /// <summary>
    /// Lines end with '\n' on every platform, and descriptions start after a 27-character indent so
    /// wrapped lines line up under long option names. The content mirrors the parser: the plan
    /// options listed for scan, plan and 'apply --folder' match what Validate allows, the --limit
    /// default of 20 matches CommandLineOptions, and exit code 1 matches what Program returns when
    /// an exception escapes.
    /// </summary>
    internal static string Full(string version) =>
        $"Tidy {version}\n" +
        "Safely organises a messy folder, such as Downloads, into category folders.\n" +
        "Nothing is changed until you apply a plan you reviewed; every move can be undone.\n" +
        "\n" +
        $"{Usage}\n" +
        "\n" +
        "Commands:\n" +
        "  scan <folder>            List and classify the files directly in the folder. Read-only.\n" +
        "  plan <folder>            Show exactly what applying would do, and the plan ID to\n" +
        "                           approve. Read-only (also: preview, dry-run).\n" +
        "    --out <file>           Also save the plan to a new file (never overwrites).\n" +
        "  apply <plan-file> --approve <plan-id>\n" +
        "                           Apply a saved plan, if its ID is the one you approved.\n" +
        "  apply --folder <folder> --approve <plan-id>\n" +
        "                           Plan the folder again and apply it only if the new plan\n" +
        "                           is identical to the one you approved.\n" +
        "    --move <id>            Apply only this move (repeatable).\n" +
        "    --stop-on-problem      Stop at the first file that cannot be moved.\n" +
        "  history                  List recent operations, newest first.\n" +
        "    --limit <n>            How many (default 20).  --entries  Include every move.\n" +
        "  show <operation-id>      Show one operation and every move in it.\n" +
        "  undo <operation-id>      Move an operation's files back where they were.\n" +
        "    --move <id>            Undo only this move (repeatable).\n" +
        "  recover                  Settle operations interrupted by a crash or power loss.\n" +
        "\n" +
        "Plan options (scan, plan, apply --folder):\n" +
        "  --include-hidden         Also move hidden files (system files are never moved).\n" +
        "  --move-unclassified      Move files no rule recognises into 'Other'.\n" +
        "  --on-collision <skip|rename>\n" +
        "                           When the destination name is taken: leave the file\n" +
        "                           (skip, the default) or use a free name such as\n" +
        "                           'report (2).pdf' (rename). Nothing is ever overwritten.\n" +
        "\n" +
        "Options:\n" +
        "  --json                   Write the result as JSON (schema version 1).\n" +
        "  --journal <folder>       Use this journal folder instead of the per-user one.\n" +
        "  -h, --help               Show this help.\n" +
        "  --version                Show the version.\n" +
        "\n" +
        "Exit codes:\n" +
        "  0    Done (for plan and scan: the preview was made, whatever it found).\n" +
        "  1    Internal error.\n" +
        "  2    Invalid command line.\n" +
        "  3    Could not start: the folder, plan file, journal or operation is\n" +
        "       missing, inaccessible or not allowed.\n" +
        "  4    Refused before anything changed: the plan ID does not match, the\n" +
        "       folder changed, the plan is invalid, or another Tidy run is active.\n" +
        "  5    Finished, but some files were not moved (they were left untouched).\n" +
        "  6    Stopped because the journal could not be written; run 'tidy recover'.\n" +
        "  130  Cancelled (Ctrl+C); the files already moved are listed.\n" +
        "\n" +
        "Classification uses file name extensions only; files are never opened.\n" +
        "Moves stay inside the folder, on the same drive, and never replace a file.";
}
