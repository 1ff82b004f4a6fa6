/*
 * Checks the planner through Data.Plan, which takes options, a list of file names and, optionally,
 * the state of category subfolders and per-file access results. Each test asserts on the resulting
 * plan's moves, folders, skipped items and concerns. Two further tests cover PlanDigest, which
 * derives the plan id from what the plan would do, and PlanValidation.FindProblem, which rejects a
 * plan altered after planning. Most cases start from a valid plan and change one thing, so each
 * failure points at a single rule.
 */
using Tidy.Contracts;
using Tidy.Core.Planning;
using Tidy.Core.Platform;

namespace Tidy.Tests.Core;

public class PlanningTests
{
    /// <summary>
    /// The rename policy, which the collision tests need. A plain new TidyOptions() is the skip
    /// default, which blocks on a taken name instead.
    /// </summary>
    private static readonly TidyOptions Rename = new() { OnCollision = CollisionPolicy.RenameWithSuffix };

    [Fact]
    public void Plans_moves_into_category_folders_in_name_order()
    {
        // notes.zyzt matches no category rule, and default options do not move unclassified files,
        // so it lands in Skipped. Moves are ordered ordinally by name: B.pdf sorts before a.pdf
        // because uppercase letters come first, and move ids are numbered in that order.
        var plan = Data.Plan(new TidyOptions(), ["song.mp3", "B.pdf", "a.pdf", "notes.zyzt"],
            Data.Subfolders((FileCategory.Documents, Data.Existing("docs-are-here"))));

        Assert.Equal(["B.pdf", "a.pdf", "song.mp3"], plan.Moves.Select(move => move.Source.Name));
        Assert.Equal(["m0001", "m0002", "m0003"], plan.Moves.Select(move => move.MoveId));
        // Documents files go into the existing subfolder supplied for that category,
        // docs-are-here, not into a new folder named Documents.
        Assert.Equal(@"C:\Users\me\Downloads\docs-are-here\B.pdf", plan.Moves[0].DestinationPath);
        Assert.Equal(@"C:\Users\me\Downloads\Audio\song.mp3", plan.Moves[2].DestinationPath);
        Assert.All(plan.Moves, move => Assert.Equal(MoveReadiness.Ready, move.Readiness));
        // Documents counts as existing because it was supplied. Audio has to be created.
        Assert.Equal([(FileCategory.Documents, true), (FileCategory.Audio, false)], plan.Folders.Select(folder => (folder.Category, folder.Exists)));
        Assert.Equal(["notes.zyzt"], plan.Skipped.Select(item => item.Name));
    }

    [Fact]
    public void Taken_name_blocks_under_skip_and_renames_past_claimed_names()
    {
        // The folder already holds REPORT.pdf and report (2).pdf, so report.pdf collides once case
        // is ignored, and suffix 2 is also taken.
        var subfolders = Data.Subfolders((FileCategory.Documents, Data.Existing("Documents", "REPORT.pdf", "report (2).pdf")));

        var skip = Data.Plan(new TidyOptions(), ["report.pdf"], subfolders).Moves.Single();
        Assert.Equal(MoveReadiness.Blocked, skip.Readiness);
        Assert.Equal(ConcernCode.DestinationExists, Assert.Single(skip.Concerns).Code);

        // report (3).pdf keeps its own name. report.pdf must therefore skip (2), which is on disk,
        // and (3), claimed by the other move, and so gets (4).
        var moves = Data.Plan(Rename, ["report.pdf", "report (3).pdf"], subfolders).Moves;
        Assert.Equal(["report (3).pdf", "report (4).pdf"], moves.Select(move => move.DestinationName).Order());
        var renamed = moves.Single(move => move.Source.Name == "report.pdf");
        Assert.Equal(MoveReadiness.Ready, renamed.Readiness);
        Assert.Equal(new PlanConcern(ConcernCode.RenamedToAvoidCollision, false,
            "Documents already has a file named report.pdf, so this one will be named report (4).pdf."), Assert.Single(renamed.Concerns));
    }

    [Fact]
    public void Names_differing_only_in_case_block_each_other()
    {
        // Madrid.jpg and madrid.JPG would get the same name in Images once case is ignored. Even
        // under rename, both are blocked rather than one being given a suffix.
        var plan = Data.Plan(Rename, ["Madrid.jpg", "madrid.JPG", "other.jpg"]);

        Assert.Equal([MoveReadiness.Blocked, MoveReadiness.Blocked, MoveReadiness.Ready], plan.Moves.Select(move => move.Readiness));
        Assert.Equal(ConcernCode.ConflictsWithAnotherMove, plan.Moves[0].Concerns.Single().Code);
    }

    [Fact]
    public void Access_probe_and_unusable_folders_shape_the_plan()
    {
        // Missing and Failed turn a file into a skipped item. AccessDenied and InUse keep it as a
        // move with a concern: a denied file is blocked, while a file in use is only flagged and
        // stays Ready.
        var access = new Dictionary<string, AccessCheck>
        {
            ["gone.pdf"] = new(AccessCheckStatus.Missing),
            ["locked.pdf"] = new(AccessCheckStatus.Failed, "cannot read"),
            ["denied.pdf"] = new(AccessCheckStatus.AccessDenied),
            ["busy.pdf"] = new(AccessCheckStatus.InUse),
        };
        // An Unsafe Images folder blocks every move headed there and is reported as that folder's
        // problem.
        var subfolders = Data.Subfolders((FileCategory.Images, new SubfolderInfo(SubfolderState.Unsafe, "Images", new HashSet<string>())));
        var plan = Data.Plan(new TidyOptions(), ["gone.pdf", "locked.pdf", "denied.pdf", "busy.pdf", "pic.png"], subfolders, access);

        Assert.All(plan.Skipped, item => Assert.Equal(SkipReason.Inaccessible, item.SkipReason));
        Assert.Equal("cannot read", plan.Skipped.Single(item => item.Name == "locked.pdf").Detail);
        var outcome = plan.Moves.ToDictionary(move => move.Source.Name, move => (move.Readiness, move.Concerns.Single().Code));
        Assert.Equal((MoveReadiness.Ready, ConcernCode.InUse), outcome["busy.pdf"]);
        Assert.Equal((MoveReadiness.Blocked, ConcernCode.AccessDenied), outcome["denied.pdf"]);
        Assert.Equal((MoveReadiness.Blocked, ConcernCode.DestinationFolderUnsafe), outcome["pic.png"]);
        Assert.Equal(ConcernCode.DestinationFolderUnsafe, plan.Folders.Single(folder => folder.Category == FileCategory.Images).Problem?.Code);
    }

    [Fact]
    public void Plan_id_is_the_digest_of_what_the_plan_does()
    {
        // Moves are in name order, so Moves[1] is report.pdf, renamed because the name is taken,
        // and it carries a concern.
        var plan = Data.Plan(Rename, ["report.pdf", "pic.png"], Data.Subfolders((FileCategory.Documents, Data.Existing("Documents", "report.pdf"))));
        var move = plan.Moves[1];

        Assert.Matches("^[0-9a-f]{32}$", plan.PlanId);
        // The digest ignores PlanId, CreatedUtc and the wording of concerns, so changing those
        // leaves the id unchanged. A different destination name or different options gives a
        // different id.
        Assert.Equal(plan.PlanId, PlanDigest.Compute(plan with { PlanId = string.Empty }));
        Assert.Equal(plan.PlanId, PlanDigest.Compute(plan with { PlanId = "x", CreatedUtc = DateTimeOffset.Now,
            Moves = [plan.Moves[0], move with { Concerns = [move.Concerns[0] with { Detail = "reworded" }] }] }));
        Assert.NotEqual(plan.PlanId, PlanDigest.Compute(plan with { Moves = [plan.Moves[0], move with { DestinationName = "report (3).pdf" }] }));
        Assert.NotEqual(plan.PlanId, PlanDigest.Compute(plan with { Options = new TidyOptions() }));
    }

    [Theory]
    [InlineData("none", null)]
    [InlineData("too many", "more moves than")]
    [InlineData("root id", "does not identify the folder")]
    [InlineData("move id", "unique, well-formed identifier")]
    [InlineData("other name", "renames the file")]
    [InlineData("suffix without rename", "renames the file")]
    [InlineData("wrong folder", "does not go to its category's folder")]
    [InlineData("hidden", "not an eligible file")]
    [InlineData("other volume", "different volume")]
    [InlineData("path", "paths that differ")]
    [InlineData("same destination", "same source or destination")]
    public void Validation_refuses_a_plan_Tidy_would_not_make(string change, string? problem)
    {
        // A valid plan: a.png goes to Images, and report.pdf is renamed to report (2).pdf because
        // the name is taken in Documents. FindProblem returns null for the unchanged plan, or
        // otherwise a message containing the expected phrase.
        var plan = Data.Plan(Rename, ["report.pdf", "a.png"], Data.Subfolders((FileCategory.Documents, Data.Existing("Documents", "report.pdf"))));
        var renamed = plan.Moves[1];
        Assert.Equal("report (2).pdf", renamed.DestinationName);

        // Copies the renamed move with a destination path that agrees with the new folder and
        // name, so only the folder or the name is wrong.
        PlannedMove Destination(string folder, string name) =>
            renamed with { DestinationFolder = folder, DestinationName = name, DestinationPath = Data.Root.Path + $@"\{folder}\{name}" };
        // "too many" leaves the plan unchanged and instead passes a limit of one move below.
        // "suffix without rename" keeps report (2).pdf while the default options skip rather than
        // rename. "same destination" adds a second copy of the move under a new, well-formed id.
        var changed = change switch
        {
            "root id" => plan with { Root = plan.Root with { FolderId = new string('A', 32) } },
            "move id" => plan with { Moves = [plan.Moves[0], renamed with { MoveId = "m1" }] },
            "other name" => plan with { Moves = [plan.Moves[0], Destination("Documents", "other.pdf")] },
            "suffix without rename" => plan with { Options = new TidyOptions() },
            "wrong folder" => plan with { Moves = [plan.Moves[0], Destination("Images", "report (2).pdf")] },
            "hidden" => plan with { Moves = [plan.Moves[0], renamed with { Source = renamed.Source with { IsHidden = true } }] },
            "other volume" => plan with { Moves = [plan.Moves[0], renamed with { Source = renamed.Source with { Identity = renamed.Source.Identity! with { VolumeSerialNumber = "0" } } }] },
            "path" => plan with { Moves = [plan.Moves[0], renamed with { DestinationPath = @"D:\elsewhere\report (2).pdf" }] },
            "same destination" => plan with { Moves = [plan.Moves[0], renamed, renamed with { MoveId = "m0003" }] },
            _ => plan,
        };

        // A limit of 1000 is far above two moves, so only "too many" trips the count check.
        var found = PlanValidation.FindProblem(changed, change == "too many" ? 1 : 1000);
        if (problem is null)
        {
            Assert.Null(found);
        }
        else
        {
            Assert.Contains(problem, found);
        }
    }
}
