/*
 * Runs the command line through TidyApp.RunAsync on a temporary folder and journal, with the
 * Windows engine (on Linux over the ntdll and kernel32 stand-in): one test per command, then the
 * parser's usage errors and the mapping of run status and refusal to exit codes.
 */
using System.Text.Json;
using Tidy.Cli;
using Tidy.Contracts;
using Tidy.Windows;

namespace Tidy.Tests.Cli;

/// <summary>
/// Each test gets its own temporary root holding a Downloads folder with four small files, made in
/// the constructor and deleted with the whole tree in Dispose, so no test sees another's moves or
/// journal. Run is the one way into the program and captures both output streams. Json adds --json,
/// checks the exit code and the envelope, and returns only its result element. PlanId and Applied
/// build on Json, so a test that needs a finished operation calls Applied, which makes a plan with
/// default options and then applies it by its id.
/// </summary>
public sealed class TidyAppTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives a new, uniquely named folder for each test instance, and the
    /// journal is kept under it too, so nothing is shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tidy-cli-").FullName;
    private string Folder => Path.Combine(_root, "Downloads");

    public TidyAppTests()
    {
        Directory.CreateDirectory(Folder);
        // With default options a.pdf, b.jpg and notes.txt become three ready moves and x.zyz,
        // which no rule recognises, is left in place; with --move-unclassified it becomes a fourth
        // move into Other.
        foreach (var name in new[] { "a.pdf", "b.jpg", "notes.txt", "x.zyz" })
        {
            File.WriteAllText(Path.Combine(Folder, name), name);
        }
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // The factory gets the journal folder the parser read from the appended --journal option,
        // "1.2.3" is the version the help and version test looks for, and UTC fixes the time zone
        // for any times in the text.
        var code = await TidyApp.RunAsync([.. args, "--journal", Path.Combine(_root, "journal")], output, error,
            journal => WindowsTidyEngine.Create(journal, null), "1.2.3", TimeZoneInfo.Utc, default);
        return (code, output.ToString(), error.ToString());
    }

    private async Task<JsonElement> Json(int expectedCode, params string[] args)
    {
        var (code, output, error) = await Run([.. args, "--json"]);
        // The message carries both streams, so a wrong exit code also shows what the program
        // printed.
        Assert.True(expectedCode == code, $"exit {code}: {output}{error}");
        var envelope = JsonDocument.Parse(output).RootElement;
        // Every JSON answer is an envelope with schemaVersion 1 and tool "tidy"; the command's own
        // data is under result.
        Assert.Equal((1, "tidy"), (envelope.GetProperty("schemaVersion").GetInt32(), envelope.GetProperty("tool").GetString()));
        return envelope.GetProperty("result");
    }

    /// <summary>
    /// File.Exists is true only for a file, so this never counts a folder of the same name.
    /// </summary>
    private bool InFolder(params string[] parts) => File.Exists(Path.Combine([Folder, .. parts]));

    private async Task<string> PlanId(params string[] options) =>
        (await Json(0, ["plan", Folder, .. options])).GetProperty("plan").GetProperty("planId").GetString()!;

    private async Task<string> Applied()
    {
        // The apply step names the folder and approves the id that a fresh plan of the same folder
        // just returned.
        var result = await Json(0, "apply", "--folder", Folder, "--approve", await PlanId());
        return result.GetProperty("operationId").GetString()!;
    }

    [Fact]
    public async Task Scan_lists_and_classifies_the_files_and_changes_nothing()
    {
        var (code, output, _) = await Run("scan", Folder);
        Assert.Equal(0, code);
        Assert.Contains("Documents   a.pdf", output);
        Assert.Contains("(left)      x.zyz  - no rule recognises it", output);
        // The JSON scan lists all four files, x.zyz included, even though only three would be
        // moved.
        var result = await Json(0, "scan", Folder);
        Assert.Equal("ok", result.GetProperty("status").GetString());
        Assert.Equal(4, result.GetProperty("items").GetArrayLength());
        Assert.True(InFolder("a.pdf"));
    }

    [Fact]
    public async Task Plan_saved_to_a_file_is_applied_only_with_its_own_id()
    {
        var file = Path.Combine(_root, "plan.json");
        var (code, output, _) = await Run("preview", Folder, "--out", file, "--move-unclassified");
        Assert.Equal(0, code);
        Assert.Contains("This was a preview: nothing was changed.", output);
        // The saved plan file holds the plan itself, so planId sits at its top level and not under
        // an envelope.
        var id = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("planId").GetString()!;
        Assert.Equal(3, (await Run("plan", Folder, "--out", file)).Code);

        // A wrong approval id exits with 4, and a.pdf still being in place shows that nothing was
        // moved.
        Assert.Equal(4, (await Run("apply", file, "--approve", "wrong")).Code);
        Assert.True(InFolder("a.pdf"));
        (code, output, _) = await Run("apply", file, "--approve", id);
        Assert.Equal(0, code);
        // Four, not three, because this plan was made with --move-unclassified.
        Assert.Contains("4 files moved.", output);
        Assert.True(InFolder("Documents", "a.pdf") && InFolder("Other", "x.zyz") && !InFolder("a.pdf"));
    }

    [Fact]
    public async Task Apply_folder_moves_only_the_chosen_moves_and_refuses_a_changed_folder()
    {
        var id = await PlanId();
        // Only m0001 is chosen, so of the three ready moves the first succeeds and the other two
        // are never attempted.
        var result = await Json(0, "apply", "--folder", Folder, "--approve", id, "--move", "m0001", "--stop-on-problem");
        Assert.Equal(["succeeded", "notAttempted", "notAttempted"],
            result.GetProperty("outcomes").EnumerateArray().Select(outcome => outcome.GetProperty("state").GetString()));

        // After the first move the folder no longer matches the plan, so the same id is refused
        // with exit 4 and a detail that says to plan again.
        var changed = await Json(4, "apply", "--folder", Folder, "--approve", id);
        Assert.Equal("planIdMismatch", changed.GetProperty("rejection").GetString());
        Assert.Contains("plan' again", changed.GetProperty("statusDetail").GetString());
    }

    [Fact]
    public async Task History_and_show_list_the_operation_and_its_moves()
    {
        var operation = await Applied();
        // --limit 1 keeps only the latest operation, and --entries adds its moves, three here.
        var history = await Json(0, "history", "--limit", "1", "--entries");
        var listed = Assert.Single(history.GetProperty("operations").EnumerateArray());
        Assert.Equal(operation, listed.GetProperty("operationId").GetString());
        Assert.Equal(3, listed.GetProperty("entries").GetArrayLength());

        var (code, output, _) = await Run("show", operation);
        Assert.Equal(0, code);
        Assert.Contains($"Operation {operation}", output);
        Assert.Contains("Status:   completed; not undone", output);
        // An unknown operation id exits with 3, the code the table below gives OperationNotFound.
        Assert.Equal(3, (await Run("show", "op-missing")).Code);
    }

    [Fact]
    public async Task Undo_moves_files_back_and_removes_the_folders_it_made()
    {
        var operation = await Applied();
        // Undoing just m0001 gives one outcome; the full undo that follows moves the remaining
        // files back and then removes Documents once it is empty.
        var one = await Json(0, "undo", operation, "--move", "m0001");
        Assert.Single(one.GetProperty("outcomes").EnumerateArray());
        var (code, output, _) = await Run("undo", operation);
        Assert.Equal(0, code);
        Assert.Contains("Removed the empty folder", output);
        Assert.True(InFolder("a.pdf") && InFolder("b.jpg") && !Directory.Exists(Path.Combine(Folder, "Documents")));
        Assert.Equal(3, (await Run("undo", "op-missing")).Code);
    }

    [Fact]
    public async Task Recover_with_nothing_cut_short_has_nothing_to_do()
    {
        // A fresh journal holds no operation that was cut short.
        var result = await Json(0, "recover");
        Assert.Equal("nothingToDo", result.GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("--help")]
    [InlineData("--version")]
    public async Task Help_and_version_answer_without_a_command(string option)
    {
        var (code, output, _) = await Run(option);
        Assert.Equal(0, code);
        Assert.Contains("1.2.3", output);
    }

    [Theory]
    [InlineData("frobnicate")]
    [InlineData("scan")]
    [InlineData("scan", "a", "b")]
    [InlineData("scan", "a", "--bogus")]
    [InlineData("scan", "a", "--out", "p.json")]
    [InlineData("plan", "a", "--on-collision", "overwrite")]
    [InlineData("apply", "p.json")]
    [InlineData("apply", "p.json", "--folder", "a", "--approve", "x")]
    [InlineData("apply", "p.json", "--approve", "x", "--include-hidden")]
    [InlineData("history", "--limit", "0")]
    [InlineData("history", "--limit", "1", "--limit", "2")]
    [InlineData("undo")]
    [InlineData("show", "op", "--move", "m0001")]
    [InlineData("recover", "--entries")]
    public async Task A_bad_command_line_is_a_usage_error(params string[] args)
    {
        // Every case fails in the parser: exit 2, nothing on standard output, and an error line
        // that starts with "tidy: ".
        var (code, output, error) = await Run(args);
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.StartsWith("tidy: ", error);
    }

    [Theory]
    [InlineData(RunStatus.Completed, null, 0)]
    [InlineData(RunStatus.NothingToDo, null, 0)]
    [InlineData(RunStatus.CompletedWithProblems, null, 5)]
    [InlineData(RunStatus.JournalFailed, null, 6)]
    [InlineData(RunStatus.Canceled, null, 130)]
    [InlineData(RunStatus.Rejected, RejectionReason.FolderUnavailable, 3)]
    [InlineData(RunStatus.Rejected, RejectionReason.FolderNotAllowed, 3)]
    [InlineData(RunStatus.Rejected, RejectionReason.JournalUnavailable, 3)]
    [InlineData(RunStatus.Rejected, RejectionReason.OperationNotFound, 3)]
    [InlineData(RunStatus.Rejected, RejectionReason.PlanIdMismatch, 4)]
    [InlineData(RunStatus.Rejected, RejectionReason.FolderChanged, 4)]
    [InlineData(RunStatus.Rejected, RejectionReason.InvalidPlan, 4)]
    [InlineData(RunStatus.Rejected, RejectionReason.AnotherOperationRunning, 4)]
    [InlineData(RunStatus.Rejected, RejectionReason.OperationDamaged, 4)]
    public void Each_ending_has_the_exit_code_the_help_lists(RunStatus status, RejectionReason? rejection, int expected) =>
        Assert.Equal(expected, TidyApp.ExitCodeFor(status, rejection));
}
