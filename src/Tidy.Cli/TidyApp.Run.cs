/*
 * Parses the command line, answers help and version directly, then creates an engine for the
 * journal directory and dispatches the chosen command to a Run instance. Each Run method builds a
 * request from the parsed options, calls the engine, prints the result through Write, and maps the
 * result status to an exit code. Write chooses between a single JSON envelope on output and the
 * human renderer, while Fail reports errors in the same format plus a line on the error writer.
 * Apply either reads a saved plan file, which SavePlan writes and ReadPlan reads back, or plans a
 * folder on the spot.
 */
using System.Text;
using Tidy.Contracts;
using Tidy.Core;

namespace Tidy.Cli;

internal static partial class TidyApp
{
    /// <summary>
    /// Prefixes every line written to the error writer and names the tool in JSON envelopes and in
    /// the version line.
    /// </summary>
    internal const string ToolName = "tidy";

    /// <summary>
    /// The largest saved-plan file that will be read. A larger file is refused before it
    /// is read into memory and parsed.
    /// </summary>
    internal const long MaximumPlanFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Help and version are answered before the engine is created, so they work even when the
    /// journal directory cannot be opened; expected failures come back as exit codes rather than
    /// exceptions.
    /// </summary>
    internal static async Task<int> RunAsync(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        Func<string?, ITidyEngine> createEngine,
        string version,
        TimeZoneInfo timeZone,
        CancellationToken cancellationToken)
    {
        var options = CommandLine.Parse(args, out var problem);
        // A null result means parsing failed and problem holds the reason; the usage hint goes to
        // the error writer and the engine is never created.
        if (options is null)
        {
            await error.WriteLineAsync($"{ToolName}: " + problem);
            await error.WriteLineAsync(
                "Usage: tidy <scan|plan|apply|history|show|undo|recover> [options]");
            await error.WriteLineAsync("Run 'tidy --help' for details.");
            return ExitCodes.Usage;
        }

        if (options.ShowHelp)
        {
            await output.WriteLineAsync(HelpText.Full(version));
            return ExitCodes.Success;
        }

        if (options.ShowVersion)
        {
            await output.WriteLineAsync(ToolName + " " + version);
            return ExitCodes.Success;
        }

        // Run is built before the engine so that a failure to create the engine can still be
        // reported through Fail in the requested JSON or text format.
        var app = new Run(options, output, error, version, new HumanRenderer(output, timeZone));
        ITidyEngine engine;
        try
        {
            engine = createEngine(options.JournalDirectory);
        }
        catch (InvalidOperationException exception)
        {
            // Only an InvalidOperationException from createEngine becomes exit code 3 with the
            // journalUnavailable code; any other exception propagates to the caller.
            return await app.Fail(ExitCodes.CouldNotStart, "journalUnavailable", exception.Message);
        }

        try
        {
            // Command.None, or any value not listed, yields a usage exit without calling the
            // engine.
            return options.Command switch
            {
                Command.Scan => await app.Scan(engine, cancellationToken),
                Command.Plan => await app.Plan(engine, cancellationToken),
                Command.Apply => await app.Apply(engine, cancellationToken),
                Command.History => await app.History(engine, cancellationToken),
                Command.Show => await app.Show(engine, cancellationToken),
                Command.Undo => await app.Undo(engine, cancellationToken),
                Command.Recover => await app.Recover(engine, cancellationToken),
                _ => ExitCodes.Usage,
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter means only cancellation of the caller's own token is reported as exit
            // 130; an OperationCanceledException raised for another reason propagates.
            await error.WriteLineAsync($"{ToolName}: cancelled; nothing was changed.");
            return ExitCodes.Cancelled;
        }
    }

    private sealed class Run(
        CommandLineOptions options,
        TextWriter output,
        TextWriter error,
        string version,
        HumanRenderer human)
    {
        /// <summary>
        /// Lower-cases the enum name, so Command.Recover is reported as recover in JSON envelopes.
        /// </summary>
        private string CommandName => options.Command.ToString().ToLowerInvariant();

        /// <summary>
        /// In JSON mode the error envelope carries a null result and goes to output, and the
        /// message is always also written to the error writer, so both output and the error stream
        /// see the failure. Returns exitCode unchanged so callers can return it directly.
        /// </summary>
        internal async Task<int> Fail(int exitCode, string code, string message)
        {
            if (options.Json)
            {
                await output.WriteLineAsync(
                    TidyJson.Serialize(new JsonEnvelope(
                        1,
                        ToolName,
                        version,
                        CommandName,
                        null,
                        new JsonError(code, message))));
            }
            await error.WriteLineAsync($"{ToolName}: " + message);
            return exitCode;
        }

        /// <summary>
        /// JSON mode writes exactly one envelope holding the result and skips render; text mode
        /// runs render alone, which writes through the HumanRenderer bound to the same output.
        /// </summary>
        private async Task Write(object result, Action render)
        {
            if (options.Json)
            {
                await output.WriteLineAsync(
                    TidyJson.Serialize(new JsonEnvelope(1, ToolName, version, CommandName, result, null)));
                return;
            }

            render();
        }

        internal async Task<int> Scan(ITidyEngine engine, CancellationToken cancellationToken)
        {
            var result = await engine.ScanAsync(
                new ScanRequest(options.Target!) { Options = options.TidyOptions },
                null, cancellationToken);
            await Write(result, () => human.Scan(result));
            // Any folder status other than Ok gives exit 3, after the result has been printed.
            return result.Status == FolderStatus.Ok ? ExitCodes.Success : ExitCodes.CouldNotStart;
        }

        internal async Task<int> Plan(ITidyEngine engine, CancellationToken cancellationToken)
        {
            var result = await engine.PlanAsync(
                new PlanRequest(options.Target!) { Options = options.TidyOptions },
                null, cancellationToken);

            // The plan is saved before anything is printed, so when saving fails only the failure
            // is reported and the plan result itself is never written.
            if (result.Plan is { } plan && options.OutputFile is { } file)
            {
                var saveProblem = await SavePlan(plan, file);
                if (saveProblem is not null)
                {
                    return await Fail(ExitCodes.CouldNotStart, "planFileNotSaved", saveProblem);
                }
            }

            await Write(result, () => human.Plan(result, options.OutputFile));
            return result.Status == FolderStatus.Ok ? ExitCodes.Success : ExitCodes.CouldNotStart;
        }

        /// <summary>
        /// Writes the plan to its own new file, atomically and without ever overwriting: the
        /// plan file is the hand-over to a later 'tidy apply', and a file that could silently
        /// vanish or be replaced between the plan and the apply would be the point where the
        /// review stops meaning anything. It is written to a temporary file first and only
        /// then moved into place, and the move itself refuses to land on something else that
        /// appeared in between, so a plan file that exists is always a complete one.
        /// </summary>
        private static async Task<string?> SavePlan(TidyPlan plan, string file)
        {
            // The escaped form is used only in messages; the real path is what gets checked and
            // written.
            var shown = DisplayText.Escape(file, 200);
            string? temporary = null;
            try
            {
                var full = Path.GetFullPath(file);
                // Refuses an existing directory as well as a file. This early check gives a clear
                // message; the move below still guards against something appearing after it.
                if (File.Exists(full) || Directory.Exists(full))
                {
                    return $"The plan was not saved: '{shown}' already exists, and Tidy never " +
                           "overwrites a file.";
                }

                // The temporary file sits in the same directory as the target; for plan.json it is
                // named like .plan.json.<32 hex digits>.tmp, with a fresh GUID each time.
                temporary = Path.Combine(
                    Path.GetDirectoryName(full)!,
                    $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
                // CreateNew fails rather than reuse a file already at the temporary name.
                await using (var stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // No byte order mark is written, so the file starts directly with the JSON
                    // text.
                    var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                    // The writer and then the stream are disposed, flushing all bytes, before the
                    // move, so the file that lands at the target is complete.
                    await using (var writer = new StreamWriter(stream, encoding))
                    {
                        await writer.WriteAsync(TidyJson.Serialize(plan));
                        await writer.WriteLineAsync();
                    }
                }

                // overwrite: false makes the move throw if the target appeared after the earlier
                // check, and the catch turns that into the already-exists message.
                File.Move(temporary, full, overwrite: false);
                // Cleared after a successful move so the finally block does not delete the file
                // that is now the saved plan.
                temporary = null;
                return null;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException or
                    NotSupportedException)
            {
                // Rechecks the target so that a move refused because the file appeared in the
                // meantime reports the same message as the early check.
                return File.Exists(file)
                    ? $"The plan was not saved: '{shown}' already exists, and Tidy never " +
                      "overwrites a file."
                    : $"The plan could not be saved to '{shown}': {exception.Message}";
            }
            finally
            {
                // Non-null only when the move did not happen, so only a leftover temporary file is
                // ever deleted here.
                if (temporary is not null)
                {
                    try
                    {
                        File.Delete(temporary);
                    }
                    catch (Exception exception) when (exception is IOException
                        or UnauthorizedAccessException)
                    {
                        // Best effort only: the temporary file may be left behind.
                    }
                }
            }
        }

        internal async Task<int> Apply(ITidyEngine engine, CancellationToken cancellationToken)
        {
            TidyPlan plan;
            // With a folder, a fresh plan is made now and applied under the given approval;
            // otherwise Target names a saved plan file.
            if (options.Folder is { } folder)
            {
                var fresh = await engine.PlanAsync(
                    new PlanRequest(folder) { Options = options.TidyOptions },
                    null, cancellationToken);
                // A null plan is a could-not-start failure; the engine's StatusDetail is shown
                // when present.
                if (fresh.Plan is null)
                {
                    return await Fail(
                        ExitCodes.CouldNotStart, "folderUnavailable",
                        fresh.StatusDetail ?? "The folder could not be planned.");
                }

                plan = fresh.Plan;
            }
            else
            {
                var read = ReadPlan(options.Target!);
                if (read.Plan is null)
                {
                    return await Fail(ExitCodes.CouldNotStart, "planFileInvalid", read.Problem!);
                }

                plan = read.Plan;
            }

            // An empty move-id list is sent as null rather than as an empty selection.
            var request = new ApplyRequest(plan, options.Approve)
            {
                MoveIds = options.MoveIds.Count > 0 ? options.MoveIds : null,
                StopOnFirstProblem = options.StopOnProblem,
            };
            var result = await engine.ApplyAsync(request, null, cancellationToken);

            // In folder mode the plan was made moments ago, so the engine's detail is replaced
            // with one telling the user to plan and review again. Only StatusDetail changes;
            // status and rejection, and so the exit code, stay as returned.
            if (result.Rejection == RejectionReason.PlanIdMismatch && options.Folder is not null)
            {
                result = result with
                {
                    StatusDetail =
                        "The folder's plan is no longer the one you approved: something in the folder, " +
                        "or the options, changed since you reviewed it. Nothing was changed; run " +
                        $"'{ToolName} plan' again and review the new plan.",
                };
            }

            await Write(result, () => human.Apply(result));
            // For example, a run that left files unmoved gives 5 and a refusal because another
            // run is active gives 4.
            return ExitCodeFor(result.Status, result.Rejection);
        }

        private static (TidyPlan? Plan, string? Problem) ReadPlan(string file)
        {
            try
            {
                // The size comes from file metadata before any content is loaded, so a file above
                // 67,108,864 bytes is refused without being read.
                var info = new FileInfo(file);
                if (!info.Exists)
                {
                    return (null, $"The plan file '{DisplayText.Escape(file, 200)}' does not exist.");
                }

                if (info.Length > MaximumPlanFileBytes)
                {
                    return (null, "The plan file is larger than any plan Tidy makes.");
                }

                // The whole file is read as text and parsed in one step.
                var plan = TidyJson.Deserialize<TidyPlan>(File.ReadAllText(file));
                return (plan, null);
            }
            catch (System.Text.Json.JsonException exception)
            {
                // JsonException is caught ahead of the I/O filter so malformed content gets its
                // own message, separate from read failures.
                return (null, $"The plan file is not a valid Tidy plan: {exception.Message}");
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException or
                    NotSupportedException)
            {
                return (null, $"The plan file could not be read: {exception.Message}");
            }
        }

        internal async Task<int> History(ITidyEngine engine, CancellationToken cancellationToken)
        {
            var result = await engine.GetHistoryAsync(
                new HistoryRequest { Limit = options.Limit, IncludeEntries = options.Entries },
                cancellationToken);
            await Write(result, () => human.History(result));
            // Only a journal reported unreadable with a safety copy gives exit 3; every other
            // journal status counts as success.
            return result.Status == JournalStatus.Unavailable
                ? ExitCodes.CouldNotStart
                : ExitCodes.Success;
        }

        internal async Task<int> Show(ITidyEngine engine, CancellationToken cancellationToken)
        {
            // Target is used as the operation id, so this is the same history call as History,
            // narrowed to one run.
            var result = await engine.GetHistoryAsync(
                new HistoryRequest { OperationId = options.Target }, cancellationToken);
            await Write(result, () => human.Show(result));
            // Any status other than Ok gives exit 3.
            return result.Status == JournalStatus.Ok
                ? ExitCodes.Success
                : ExitCodes.CouldNotStart;
        }

        internal async Task<int> Undo(ITidyEngine engine, CancellationToken cancellationToken)
        {
            // Target is the id of the run to undo; an empty move-id list means every move.
            var request = new UndoRequest(options.Target!)
            {
                MoveIds = options.MoveIds,
            };
            var result = await engine.UndoAsync(request, null, cancellationToken);
            await Write(result, () => human.Undo(result));
            return ExitCodeFor(result.Status, result.Rejection);
        }

        internal async Task<int> Recover(ITidyEngine engine, CancellationToken cancellationToken)
        {
            // Unlike the other commands, no request is built from the options.
            var result = await engine.RecoverAsync(null, cancellationToken);
            await Write(result, () => human.Recover(result));
            return ExitCodeFor(result.Status, result.Rejection);
        }
    }
}
