/*
 * Table-driven checks of rules that read no files. They cover classification by extension, the
 * reason EntryDescriber gives for leaving an entry in place, where NamePolicy puts a collision
 * counter, and how DisplayText escapes hidden characters and bounds length.
 */
using Tidy.Contracts;
using Tidy.Core;
using Tidy.Core.Planning;
using Tidy.Core.Platform;
using Tidy.Core.Rules;

namespace Tidy.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// Only the last extension counts, and it is lowercased, so backup.tar.gz is an archive by .gz.
    /// A name with no dot, or only a leading dot such as .bashrc, has no extension and falls to
    /// Other.
    /// </summary>
    [Theory]
    [InlineData("photo.JPG", FileCategory.Images, ".jpg")]
    [InlineData("report.pdf", FileCategory.Documents, ".pdf")]
    [InlineData("backup.tar.gz", FileCategory.Archives, ".gz")]
    [InlineData("setup.msi", FileCategory.Installers, ".msi")]
    [InlineData("song.flac", FileCategory.Audio, ".flac")]
    [InlineData("README", FileCategory.Other, null)]
    [InlineData(".bashrc", FileCategory.Other, null)]
    [InlineData("notes.zyzt", FileCategory.Other, null)]
    public void Classifies_by_extension_only(string name, FileCategory category, string? extension)
    {
        var result = ClassificationRules.Classify(name);
        Assert.Equal(category, result.Category);
        Assert.Equal(extension, result.Extension);
        Assert.Equal(extension is null ? ClassificationBasis.NoMatchingRule : ClassificationBasis.FileNameExtension, result.Basis);
        // Round trip: each category's folder name, lowercased, maps back to that category, so
        // folder matching ignores case.
        Assert.Equal(category, ClassificationRules.CategoryOfFolder(ClassificationRules.FolderName(category).ToLowerInvariant()));
    }

    /// <summary>
    /// Columns are name, kind, attribute bits, IncludeHidden, MoveUnclassified, whether the entry
    /// has a file identity, and the expected skip reason (null means the file would move). 0x2 is
    /// the Windows hidden bit and 0x4 the system bit, so desktop.ini is skipped as System even when
    /// hidden files are allowed. An entry with no identity is Inaccessible. MoveUnclassified lets
    /// notes.zyzt move but still skips .tmp and .crdownload files.
    /// </summary>
    [Theory]
    [InlineData("report.pdf", EntryKind.File, 0u, false, false, true, null)]
    [InlineData("Documents", EntryKind.Folder, 0u, false, false, false, SkipReason.Folder)]
    [InlineData("link.pdf", EntryKind.SymbolicLink, 0u, false, false, false, SkipReason.Link)]
    [InlineData("junction", EntryKind.Junction, 0u, false, false, false, SkipReason.Link)]
    [InlineData("cloud.pdf", EntryKind.CloudPlaceholder, 0u, false, false, false, SkipReason.CloudFile)]
    [InlineData("odd.pdf", EntryKind.OtherReparsePoint, 0u, false, false, false, SkipReason.ReparsePoint)]
    [InlineData("odd.pdf", EntryKind.Unknown, 0u, false, false, false, SkipReason.Inaccessible)]
    [InlineData("desktop.ini", EntryKind.File, 0x6u, true, true, true, SkipReason.System)]
    [InlineData("con.txt", EntryKind.File, 0u, false, false, true, SkipReason.UnsupportedName)]
    [InlineData("name .pdf.", EntryKind.File, 0u, false, false, true, SkipReason.UnsupportedName)]
    [InlineData("setup.exe.crdownload", EntryKind.File, 0u, false, true, true, SkipReason.InProgressDownload)]
    [InlineData("~$report.docx", EntryKind.File, 0u, false, false, true, SkipReason.TemporaryFile)]
    [InlineData("data.tmp", EntryKind.File, 0u, false, true, true, SkipReason.TemporaryFile)]
    [InlineData("secret.pdf", EntryKind.File, 0x2u, false, false, true, SkipReason.Hidden)]
    [InlineData("secret.pdf", EntryKind.File, 0x2u, true, false, true, null)]
    [InlineData("report.pdf", EntryKind.File, 0u, false, false, false, SkipReason.Inaccessible)]
    [InlineData("notes.zyzt", EntryKind.File, 0u, false, false, true, SkipReason.Unclassified)]
    [InlineData("notes.zyzt", EntryKind.File, 0u, false, true, true, null)]
    public void Describes_why_an_entry_stays(string name, EntryKind kind, uint attributes, bool includeHidden,
        bool moveUnclassified, bool hasIdentity, SkipReason? expected)
    {
        var entry = new FolderEntry { Name = name, Kind = kind, Attributes = attributes, SizeBytes = 5, Identity = hasIdentity ? Data.Identity(name) : null };
        var record = EntryDescriber.Describe(entry, Data.Root, new TidyOptions { IncludeHidden = includeHidden, MoveUnclassified = moveUnclassified });

        Assert.Equal(expected, record.SkipReason);
        // Detail is set exactly when there is a skip reason.
        Assert.Equal(expected is null, record.Detail is null);
        Assert.Equal(Data.Root.Path + @"\" + name, record.Path);
        if (name == "Documents")
        {
            Assert.Contains("Tidy's Documents folder", record.Detail);
        }
    }

    /// <summary>
    /// The counter goes in front of the last extension only, so archive.tar.gz keeps .tar in the
    /// stem.
    /// </summary>
    [Theory]
    [InlineData("report.pdf", 2, "report (2).pdf")]
    [InlineData("archive.tar.gz", 10, "archive.tar (10).gz")]
    [InlineData("README", 3, "README (3)")]
    public void Suffix_goes_before_the_extension(string name, int counter, string expected)
    {
        Assert.Equal(expected, NamePolicy.WithSuffix(name, counter));
    }

    /// <summary>
    /// U+200B and the newline are shown as code points. With a limit of 3, truncation stops at ab
    /// rather than keep half of the surrogate pair, and the count of 2 covers both of the pair's
    /// UTF-16 units.
    /// </summary>
    [Theory]
    [InlineData("a\u200Bb", 100, "a⟨U+200B⟩b")]
    [InlineData("line\nbreak", 100, "line⟨U+000A⟩break")]
    [InlineData("abcdef", 4, "abcd… (2 more characters not shown)")]
    [InlineData("ab\uD83D\uDE00", 3, "ab… (2 more characters not shown)")]
    public void Escape_marks_hidden_characters_and_bounds_length(string text, int maximum, string expected)
    {
        Assert.Equal(expected, DisplayText.Escape(text, maximum));
        // ContainsHidden agrees with whether Escape marked a code point. Truncation alone does not
        // count as hidden.
        Assert.Equal(expected.Contains("⟨U+"), DisplayText.ContainsHidden(text));
    }
}
