namespace Tidy.Presentation.Services;

/// <summary>
/// One folder Tidy knows how to find on the user's own computer, ready to show as a quick
/// shortcut. It shows as its name.
/// </summary>
public sealed record KnownFolder(string Name, string Path)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}
