/*
 * Marks an element as being in its compact arrangement, as an attached flag the views set when
 * their width falls below the width they were laid out for.
 */
using System.Windows;

namespace Tidy.Desktop.Controls;

/// <summary>The attached Compact flag the views set as their width changes.</summary>
public static class LayoutAssist
{
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(LayoutAssist), new PropertyMetadata(false));

    public static void SetCompact(DependencyObject element, bool value) => element.SetValue(CompactProperty, value);
}
