/*
 * Selects which of the window's two pages, Organise or History, is shown.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>The two pages of the window.</summary>
public enum Page
{
    Organise,
    History,
}
