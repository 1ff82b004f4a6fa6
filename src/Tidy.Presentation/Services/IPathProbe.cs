/*
 * The probe answers with three values rather than a bool, so a check that could not finish stays
 * distinct from a path that is confirmed missing. Callers should not treat Unknown as Absent.
 */
namespace Tidy.Presentation.Services;

/// <summary>
/// Best-effort existence check that never throws.
/// </summary>
public interface IPathProbe
{
    /// <summary>Reports whether <paramref name="path"/> currently exists.</summary>
    PathPresence Probe(string? path);
}

/// <summary>Outcome of <see cref="IPathProbe.Probe"/>.</summary>
public enum PathPresence
{
    Present,
    Absent,
    /// <summary>Could not be determined; existence is unknown.</summary>
    Unknown,
}
