/*
 * Carries a folder scan request with its options, and the scan's outcome: a status with optional
 * detail, the folder's identity when present, the options used and the files found.
 */
namespace Tidy.Contracts;

public sealed record ScanRequest(string FolderPath)
{
    /// <summary>
    /// Defaults to a new TidyOptions, so both flags start false and OnCollision starts at the
    /// enum's zero value.
    /// </summary>
    public TidyOptions Options { get; init; } = new();
}

public sealed record TidyOptions
{
    public bool IncludeHidden { get; init; }
    public bool MoveUnclassified { get; init; }
    public CollisionPolicy OnCollision { get; init; }
}

public sealed record ScanResult
{
    public required string RequestedPath { get; init; }
    public required FolderStatus Status { get; init; }
    public string? StatusDetail { get; init; }
    public RootFolder? Root { get; init; }
    public required TidyOptions Options { get; init; }
    public IReadOnlyList<FileRecord> Items { get; init; } = [];
}

public sealed record RootFolder
{
    public required string Path { get; init; }
    public required string VolumeSerialNumber { get; init; }
    public required string FolderId { get; init; }
    public required string FileSystem { get; init; }
}
