/*
 * Keeps one lazily created NicyPanel for the whole app, with a shared open flag that raises
 * OpenChanged when it changes and a header inset passed to the panel whenever one exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NiceExplorer.Controls;

public static class NicyShared
{
    private static NicyPanel? panel;
    private static bool open;

    /// <summary>Aree da non sovrapporre. Vale per tutte le istanze del pannello.</summary>
    private static double headerInset;

    public static double HeaderInset
    {
        get => headerInset;
        set { headerInset = value; panel?.SetHeaderInset(value); }
    }

    public static event Action? OpenChanged;

    public static NicyPanel Panel
    {
        get
        {
            // When the panel asks to close, Open is cleared, and an inset set before the panel
            // existed is applied here.
            if (panel == null)
            {
                panel = new NicyPanel();
                panel.CloseRequested += () => Open = false;
                panel.SetHeaderInset(headerInset);
            }
            return panel;
        }
    }

    public static bool Open
    {
        get => open;
        set
        {
            // Assigning the current value raises nothing.
            if (open == value) return;
            open = value;
            OpenChanged?.Invoke();
        }
    }

    public static void Detach(NicyPanel p)
    {
        // Only Border, ContentControl and Panel parents are handled; under any other parent the
        // panel stays attached.
        var parent = p.Parent;
        if (parent is Border b) b.Child = null;
        else if (parent is ContentControl cc) cc.Content = null;
        else if (parent is Panel pn) pn.Children.Remove(p);
    }
}
