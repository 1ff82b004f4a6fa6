/*
 * Drives the Windows file system through its own code on temporary folders (on Linux through the
 * ntdll and kernel32 stand-in): opening a folder or saying why not, listing kinds and identities,
 * a move into a subfolder that never overwrites, a move refused when the file changed, locating a
 * file, and removing a folder only when it is empty and still the one made.
 */
using Tidy.Contracts;
using Tidy.Core.Platform;
using Tidy.Windows;

namespace Tidy.Tests.Windows;

/// <summary>
/// Exercises WindowsFileSystem against a temporary folder that each test class instance creates and
/// then deletes recursively on Dispose. Each test opens that folder through Open, which asserts an
/// Ok status. It then adds or changes files with System.IO outside the opened folder and checks
/// what listing, Move, Locate and RemoveEmptySubfolder report. Identities recorded with IdentityOf
/// before a change are what the later calls compare against.
/// </summary>
public sealed class WindowsFileSystemTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory and no
    /// files are shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tidy-windows-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The collection expression puts the temp directory first, so PathOf("Docs", "b.txt") always
    /// resolves under _dir.
    /// </summary>
    private string PathOf(params string[] parts) => Path.Combine([_dir, .. parts]);

    /// <summary>
    /// Defaults to Modify because the move and removal tests need write access; read-only tests
    /// pass Read explicitly.
    /// </summary>
    private IOrganizedFolder Open(FolderAccess access = FolderAccess.Modify)
    {
        var opening = new WindowsFileSystem().OpenFolder(_dir, access);
        Assert.Equal(FolderStatus.Ok, opening.Status);
        // The null-forgiving operator is backed by the Ok assertion above, since a failed open
        // ends the test before this line.
        return opening.Folder!;
    }

    /// <summary>
    /// Single throws if the name is absent or appears twice among the first 100 entries, and
    /// folders carry a null identity, so pass only file names.
    /// </summary>
    private static FileIdentity IdentityOf(IOrganizedFolder folder, string name) =>
        folder.ListEntries(100, default).Entries.Single(entry => entry.Name == name).Identity!;

    [Theory]
    [InlineData("{dir}/missing", FolderStatus.NotFound)]
    [InlineData("{dir}/file.txt", FolderStatus.NotAFolder)]
    [InlineData("{dir}/trailing.", FolderStatus.InvalidPath)]
    [InlineData("relative", FolderStatus.InvalidPath)]
    [InlineData("/", FolderStatus.NotAllowed)]
    public void Says_why_a_folder_cannot_be_opened(string path, FolderStatus expected)
    {
        // Writing the file before every case lets the file.txt row hit an existing non-folder
        // instead of reporting NotFound.
        File.WriteAllText(PathOf("file.txt"), "x");
        // Every case uses Read access, so the expected status comes from the path alone and not
        // from the access requested.
        var opening = new WindowsFileSystem().OpenFolder(path.Replace("{dir}", _dir), FolderAccess.Read);
        Assert.Equal(expected, opening.Status);
        Assert.Null(opening.Folder);
    }

    [Fact]
    public void Lists_entries_with_their_kinds_and_identities()
    {
        File.WriteAllText(PathOf("a.txt"), "a");
        Directory.CreateDirectory(PathOf("sub"));
        File.CreateSymbolicLink(PathOf("link"), "a.txt");
        using var folder = Open(FolderAccess.Read);
        var listing = folder.ListEntries(100, default);
        var entries = listing.Entries.ToDictionary(entry => entry.Name);

        // Root.Path must equal the exact temp path that was passed in.
        Assert.Equal((_dir, "NTFS"), (folder.Root.Path, folder.Root.FileSystem));
        Assert.Matches("^[0-9a-f]{32}$", folder.Root.FolderId);
        Assert.Equal([EntryKind.File, EntryKind.Folder, EntryKind.SymbolicLink],
            new[] { "a.txt", "sub", "link" }.Select(name => entries[name].Kind));
        Assert.Null(entries["sub"].Identity);
        var identity = entries["a.txt"].Identity!;
        Assert.Equal(folder.Root.VolumeSerialNumber, identity.VolumeSerialNumber);
        Assert.Matches("^[0-9a-f]{32}$", identity.FileId);
        Assert.Equal(1, identity.SizeBytes);
        // Three entries exist here, so a limit of 2 must set TooMany.
        Assert.True(folder.ListEntries(2, default).TooMany);
    }

    [Fact]
    public void Moves_into_a_subfolder_and_never_overwrites()
    {
        File.WriteAllText(PathOf("a.txt"), "a");
        File.WriteAllText(PathOf("b.txt"), "new");
        Directory.CreateDirectory(PathOf("Docs"));
        File.WriteAllText(PathOf("Docs", "b.txt"), "kept");
        using var folder = Open();
        // Docs already exists with b.txt in it, so the call must succeed without reporting
        // Created; the pattern variable ready lets one tuple check both fields.
        Assert.Equal((true, false), (folder.EnsureSubfolder("Docs") is var ready && ready.Ok, ready.Created));
        Assert.Contains("b.txt", folder.InspectSubfolder("Docs", 100, default).Names);
        var identity = IdentityOf(folder, "a.txt");

        // A null subfolder names the opened root itself, and the identity recorded above is
        // checked before the file moves.
        var moved = folder.Move(new(null, "a.txt"), new("Docs", "a.txt"), identity, allowHidden: false);
        Assert.True(moved.Moved);
        Assert.Equal(PathOf("Docs", "a.txt"), moved.FinalPath);
        Assert.Equal(LocateStatus.Same, folder.Locate(new("Docs", "a.txt"), identity).Status);

        // Docs/b.txt already exists, so this move must be refused rather than replace the target.
        var refused = folder.Move(new(null, "b.txt"), new("Docs", "b.txt"), IdentityOf(folder, "b.txt"), allowHidden: false);
        Assert.Equal((false, TidyProblem.TargetExists), (refused.Moved, refused.Problem));
        // After the refusal, both files must keep their own contents, showing that nothing was
        // overwritten or moved.
        Assert.Equal(("kept", "new"), (File.ReadAllText(PathOf("Docs", "b.txt")), File.ReadAllText(PathOf("b.txt"))));
    }

    [Fact]
    public void Refuses_to_move_a_file_changed_since_it_was_recorded()
    {
        File.WriteAllText(PathOf("a.txt"), "a");
        using var folder = Open();
        var identity = IdentityOf(folder, "a.txt");
        Assert.True(folder.EnsureSubfolder("Docs").Created);
        // Appending grows the file from 1 to 5 bytes after its identity was recorded.
        File.AppendAllText(PathOf("a.txt"), "more");

        var attempt = folder.Move(new(null, "a.txt"), new("Docs", "a.txt"), identity, allowHidden: false);
        Assert.Equal((false, TidyProblem.FileChanged), (attempt.Moved, attempt.Problem));
        // The refused move must leave the source file in place.
        Assert.True(File.Exists(PathOf("a.txt")));
    }

    [Fact]
    public void Locates_a_file_as_changed_another_or_missing()
    {
        File.WriteAllText(PathOf("a.txt"), "a");
        File.WriteAllText(PathOf("b.txt"), "b");
        using var folder = Open();
        var identity = IdentityOf(folder, "a.txt");
        Assert.Equal(LocateStatus.Missing, folder.Locate(new(null, "gone.txt"), identity).Status);
        // Docs was never created in this test, so a missing subfolder reports Missing, the same as
        // a missing file.
        Assert.Equal(LocateStatus.Missing, folder.Locate(new("Docs", "a.txt"), identity).Status);

        File.AppendAllText(PathOf("a.txt"), "more");
        Assert.Equal(LocateStatus.Changed, folder.Locate(new(null, "a.txt"), identity).Status);
        // Replacing a.txt with b.txt puts a different file under the same name, which Locate must
        // tell apart from a changed one.
        File.Move(PathOf("b.txt"), PathOf("a.txt"), overwrite: true);
        Assert.Equal(LocateStatus.OtherFile, folder.Locate(new(null, "a.txt"), identity).Status);
    }

    [Fact]
    public void Removes_a_folder_only_when_empty_and_still_the_one_made()
    {
        using var folder = Open();
        var made = folder.EnsureSubfolder("Docs");
        // A file inside the folder gives NotEmpty even though the id matches.
        File.WriteAllText(PathOf("Docs", "x"), "x");
        Assert.Equal(FolderRemovalStatus.NotEmpty, folder.RemoveEmptySubfolder("Docs", made.FolderId!).Status);
        File.Delete(PathOf("Docs", "x"));
        // Docs is empty again at this point, so the Different status comes from the id argument
        // alone.
        Assert.Equal(FolderRemovalStatus.Different, folder.RemoveEmptySubfolder("Docs", new string('0', 32)).Status);

        Assert.Equal(FolderRemovalStatus.Removed, folder.RemoveEmptySubfolder("Docs", made.FolderId!).Status);
        Assert.False(Directory.Exists(PathOf("Docs")));
        // Asking again after a successful removal reports Missing instead of failing.
        Assert.Equal(FolderRemovalStatus.Missing, folder.RemoveEmptySubfolder("Docs", made.FolderId!).Status);
    }
}
