using System.Windows;

namespace NiceExplorer;

/// <summary>Marks the folder tree row of the folder the active pane shows.</summary>
public static class TreeRow
{
    public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.RegisterAttached(
        "IsCurrent", typeof(bool), typeof(TreeRow), new PropertyMetadata(false));

    public static bool GetIsCurrent(DependencyObject d) => (bool)d.GetValue(IsCurrentProperty);

    public static void SetIsCurrent(DependencyObject d, bool value) => d.SetValue(IsCurrentProperty, value);
}
