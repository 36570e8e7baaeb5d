using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Popup leggero per i menù contestuali: niente finestra di sistema, niente frame.</summary>
internal static class PopupMenu
{
    /// <summary>Adds an item that runs act; with sep a separator goes before it.</summary>
    public static MenuItem AddItem(ContextMenu cm, string header, Action act, bool sep = false)
    {
        if (sep && cm.Items.Count > 0) cm.Items.Add(new Separator());
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) => act();
        cm.Items.Add(mi);
        return mi;
    }

    public static void Show(ContextMenu cm, UIElement? target = null, PlacementMode? mode = null)
    {
        // Falls back to the menu's own target, then the main window.
        target ??= cm.PlacementTarget ?? Application.Current.MainWindow;
        // Without a placement target, positions relative to the mouse.
        mode ??= cm.Placement == PlacementMode.MousePoint || cm.PlacementTarget == null
            ? PlacementMode.MousePoint : cm.Placement;

        // Le voci e gli eventuali sottomenù si spostano nella Menu.
        var menu = new Menu { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel))), IsMainMenu = false };
        // Items are copied to a list first because removing from cm.Items during enumeration would
        // invalidate it; an item cannot belong to two ItemsControls at once.
        foreach (var it in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(cm.Items)))
        {
            cm.Items.Remove(it);
            menu.Items.Add(it);
        }
        // Applied after the move so translated headers reach the items now living in the Menu.
        LanguageManager.Apply(menu);
        // Nothing to show when the context menu had no items; the popup is never created.
        if (menu.Items.Count == 0) return;

        var container = new Border
        {
            Background = cm.Background, BorderBrush = cm.BorderBrush, BorderThickness = new Thickness(1),
            Padding = new Thickness(2), Child = menu, MinWidth = 160
        };
        var popup = new Popup
        {
            AllowsTransparency = false,
            StaysOpen = false,
            PopupAnimation = PopupAnimation.None,
            PlacementTarget = target,
            Placement = mode.Value,
            Child = container
        };

        // Cliccare una foglia chiude tutto; le voci con sottomenù restano aperte.
        menu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((s, e) =>
        {
            // Clicks on items with submenus only open the submenu, so the popup stays open.
            if (e.OriginalSource is MenuItem mi && mi.HasItems) return;
            popup.IsOpen = false;
        }));
        // The items now live in the popup, so the context menu itself never opens: its Closed
        // event, which callers wait for to learn the menu went away, is raised when the popup closes.
        popup.Closed += (_, _) => cm.RaiseEvent(new RoutedEventArgs(ContextMenu.ClosedEvent, cm));
        container.PreviewKeyDown += (s, e) =>
        {
            // Escape is handled here because a bare Popup has no built-in key to close it.
            if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; }
        };
        popup.IsOpen = true;
    }
}
