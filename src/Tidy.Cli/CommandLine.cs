/*
 * Turns the raw argument list into a CommandLineOptions record in two passes. Parse walks the
 * arguments once, treating each one as the '--' marker, an option (with any value taken by
 * NextValue), the command word, or the single target, and stops at the first error. Validate then
 * checks the finished record against the chosen command and leaves the 'not allowed here' checks
 * to Only. Every failure returns null with a one-line message in error.
 */
using System.Globalization;
using Tidy.Contracts;
using Tidy.Core;

namespace Tidy.Cli;

internal static class CommandLine
{
    /// <summary>
    /// Options may appear before or after the command word, so 'tidy --json scan x' and 'tidy scan
    /// x --json' parse alike; only the first non-option word is taken as the command.
    /// </summary>
    internal static CommandLineOptions? Parse(IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new CommandLineOptions();
        var moveIds = new List<string>();
        // Tracks only the single-use options; --move is left out of that list so it can repeat,
        // and flags such as --json may repeat harmlessly.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        bool endOfOptions = false;
        error = null;

        int index = 0;
        while (index < args.Count)
        {
            string argument = args[index];
            // After a bare '--', every later argument is positional, even one starting with '-'; a
            // second '--' becomes the target.
            if (!endOfOptions && argument == "--")
            {
                endOfOptions = true;
            }
            else if (!endOfOptions && IsOption(argument))
            {
                bool singleUse = argument is "--out" or "--approve" or "--folder" or "--journal" or "--limit" or "--on-collision";
                if (singleUse && !seen.Add(argument))
                {
                    error = argument + " was given more than once.";
                    return null;
                }

                switch (argument)
                {
                    case "-h":
                    case "-?":
                    case "/?":
                    case "--help":
                        options = options with { ShowHelp = true };
                        break;
                    case "--version":
                        options = options with { ShowVersion = true };
                        break;
                    case "--json":
                        options = options with { Json = true };
                        break;
                    case "--include-hidden":
                        options = options with { TidyOptions = options.TidyOptions with { IncludeHidden = true } };
                        break;
                    case "--move-unclassified":
                        options = options with { TidyOptions = options.TidyOptions with { MoveUnclassified = true } };
                        break;
                    case "--on-collision":
                        // A missing value and an unrecognised word both give null, so
                        // '--on-collision' at the end and '--on-collision overwrite' get the same
                        // message; the match is case-sensitive.
                        CollisionPolicy? policy = NextValue() switch
                        {
                            "skip" => CollisionPolicy.Skip,
                            "rename" => CollisionPolicy.RenameWithSuffix,
                            _ => null,
                        };
                        if (!policy.HasValue)
                        {
                            error = "--on-collision must be followed by 'skip' or 'rename'.";
                            return null;
                        }
                        options = options with { TidyOptions = options.TidyOptions with { OnCollision = policy.Value } };
                        break;
                    case "--out":
                        // When the value is missing, Missing sets error and returns null, so the
                        // field becomes null and the check after the switch ends parsing.
                        options = options with { OutputFile = NextValue() ?? Missing(argument, "a file path", out error) };
                        break;
                    case "--approve":
                        options = options with { Approve = NextValue() ?? Missing(argument, "the plan identifier you reviewed", out error) };
                        break;
                    case "--folder":
                        options = options with { Folder = NextValue() ?? Missing(argument, "a folder path", out error) };
                        break;
                    case "--journal":
                        options = options with { JournalDirectory = NextValue() ?? Missing(argument, "a folder path", out error) };
                        break;
                    case "--move":
                        string? moveId = NextValue();
                        if (moveId != null)
                        {
                            moveIds.Add(moveId);
                        }
                        else
                        {
                            Missing(argument, "a move identifier such as m0001", out error);
                        }
                        break;
                    case "--stop-on-problem":
                        options = options with { StopOnProblem = true };
                        break;
                    case "--entries":
                        options = options with { Entries = true };
                        break;
                    case "--limit":
                        // NumberStyles.None accepts digits only, so '+5', ' 5' and '1,000' fail,
                        // and a missing value reaches TryParse as null and fails too; zero fails
                        // the range check, and values beyond int.MaxValue fail TryParse.
                        if (!int.TryParse(NextValue(), NumberStyles.None, CultureInfo.InvariantCulture, out int limit) || limit < 1)
                        {
                            error = "--limit must be followed by a positive number.";
                            return null;
                        }
                        options = options with { Limit = limit };
                        break;
                    default:
                        error = "Unknown option '" + DisplayText.Escape(argument, 100) + "'. To name a folder or file that starts with '-', put '--' before it.";
                        return null;
                }

                if (error != null)
                {
                    return null;
                }
            }
            else if (options.Command == Command.None && !endOfOptions)
            {
                if (!Commands.TryGetValue(argument, out Command command))
                {
                    error = "Unknown command '" + DisplayText.Escape(argument, 100) + "'.";
                    return null;
                }
                options = options with { Command = command };
            }
            else
            {
                // Reached for every positional once a command is set, and for any positional after
                // '--'; so 'tidy -- scan' fails here because the command word cannot follow '--'.
                if (options.Command == Command.None)
                {
                    error = "A command must come first.";
                    return null;
                }
                if (options.Target != null)
                {
                    error = "Only one folder, plan file or operation can be named.";
                    return null;
                }
                if (string.IsNullOrWhiteSpace(argument))
                {
                    error = "The path or identifier is empty.";
                    return null;
                }
                options = options with { Target = argument };
            }
            index++;
        }

        options = options with { MoveIds = moveIds };
        // Help and version are answered even when the line would fail validation, such as 'tidy
        // --help' with no command, but errors found in the loop still win.
        if (options.ShowHelp || options.ShowVersion)
        {
            return options;
        }
        error = Validate(options);
        if (error != null)
        {
            return null;
        }
        return options;

        // Takes the next argument as this option's value by advancing the shared index, so the
        // loop's own increment then moves past it. A following blank or option-like argument stays
        // in place and null is returned, so in 'plan x --out --json' the --json is still read as
        // an option.
        string? NextValue()
        {
            if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]) || IsOption(args[index + 1]))
            {
                return null;
            }
            index++;
            return args[index];
        }
    }

    private static string? Missing(string option, string what, out string? error)
    {
        error = option + " must be followed by " + what + ".";
        return null;
    }

    private static string? Validate(CommandLineOptions options)
    {
        // TidyOptions is compared by value with a default instance, so this is true when any plan
        // option changed a setting; an option that repeats the default value leaves it false.
        bool hasPlanOptions = options.TidyOptions != new TidyOptions();
        switch (options.Command)
        {
            case Command.None:
                return "No command was given.";
            case Command.Scan:
            case Command.Plan:
                if (options.Target == null)
                {
                    return "Name the folder to organise.";
                }
                if (options.Command == Command.Scan && options.OutputFile != null)
                {
                    return "--out saves a plan; use it with 'tidy plan'.";
                }
                return Only(options, allowPlanOptions: true, allowOut: options.Command == Command.Plan);
            case Command.Apply:
                if (options.Approve == null)
                {
                    return "Applying needs --approve <plan-id>: the identifier of the plan you reviewed. Nothing is ever applied without it.";
                }
                // Exactly one source is required: both missing or both given fails, so a bare
                // 'apply' and 'apply plan.json --folder x' are both rejected.
                if ((options.Target == null) == (options.Folder == null))
                {
                    return "Name either a saved plan file, or the folder with --folder (which is re-planned and applied only if the plan is identical to the one you approved).";
                }
                if (options.Target != null && hasPlanOptions)
                {
                    return "Plan options come from the saved plan; they cannot be changed when applying it.";
                }
                // Plan options are allowed only in the --folder form, where the folder is planned
                // again; the saved-plan form already rejected them above.
                return Only(options, allowPlanOptions: options.Folder != null, allowApply: true);
            case Command.History:
                if (options.Target == null)
                {
                    return Only(options, allowHistory: true);
                }
                return "'tidy history' takes no folder; use 'tidy show <operation-id>' for one operation.";
            case Command.Show:
                if (options.Target != null)
                {
                    return Only(options);
                }
                return "Name the operation to show, as listed by 'tidy history'.";
            case Command.Undo:
                if (options.Target != null)
                {
                    return Only(options, allowMoves: true);
                }
                return "Name the operation to undo, as listed by 'tidy history'. Tidy never guesses which one you mean.";
            case Command.Recover:
                if (options.Target == null)
                {
                    return Only(options);
                }
                return "'tidy recover' takes no folder or operation.";
            default:
                return "Unknown command.";
        }
    }

    /// <summary>
    /// Returns the first message for an option the caller did not allow, checking in a fixed order,
    /// or null when every given option fits; with all defaults, only --json and --journal pass,
    /// since they are never checked.
    /// </summary>
    private static string? Only(
        CommandLineOptions options,
        bool allowPlanOptions = false,
        bool allowOut = false,
        bool allowApply = false,
        bool allowMoves = false,
        bool allowHistory = false
    )
    {
        if (!allowPlanOptions && options.TidyOptions != new TidyOptions())
        {
            return "--include-hidden, --move-unclassified and --on-collision apply to scan, plan and 'apply --folder' only.";
        }
        if (!allowOut && options.OutputFile != null)
        {
            return "--out applies to 'tidy plan' only.";
        }
        if (!allowApply && (options.Approve != null || options.Folder != null || options.StopOnProblem))
        {
            return "--approve, --folder and --stop-on-problem apply to 'tidy apply' only.";
        }
        // --move is accepted when either apply or undo permits it, making it the one option shared
        // by two commands.
        if (!allowApply && !allowMoves && options.MoveIds.Count > 0)
        {
            return "--move applies to 'tidy apply' and 'tidy undo' only.";
        }
        // --limit is detected by comparing with the 20 set in CommandLineOptions, so that default
        // and this check must change together.
        if (!allowHistory && (options.Entries || options.Limit != 20))
        {
            return "--limit and --entries apply to 'tidy history' only.";
        }
        return null;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so any word of two or more characters starting with '-'
    /// counts, as does '/?'; a lone '-' is not an option and is read as a command word or
    /// positional.
    /// </summary>
    private static bool IsOption(string argument) =>
        argument.StartsWith('-') && argument.Length > 1 || argument == "/?";

    /// <summary>
    /// 'preview' and 'dry-run' map to the same Command as 'plan', so later code cannot tell which
    /// word was typed.
    /// </summary>
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.Ordinal)
    {
        ["scan"] = Command.Scan,
        ["plan"] = Command.Plan,
        ["preview"] = Command.Plan,
        ["dry-run"] = Command.Plan,
        ["apply"] = Command.Apply,
        ["history"] = Command.History,
        ["show"] = Command.Show,
        ["undo"] = Command.Undo,
        ["recover"] = Command.Recover,
    };
}
