/*
 * Shows standard message boxes whose text and caption are first passed through LanguageManager.T,
 * while the button, icon and default result go through unchanged. Each owner overload uses the
 * owned MessageBox call when an owner is given. When the owner is null, it calls the matching
 * ownerless overload with the untranslated strings, so the text is translated exactly once on
 * either path.
 */
using System.Windows;

namespace NiceExplorer.Services;

/// <summary>MessageBox wrapper che traduce il testo e il titolo passati
/// secondo la lingua corrente.</summary>
public static class LocMessageBox
{
    /// <summary>
    /// Single point where every overload translates, so changing the lookup here affects all of
    /// them.
    /// </summary>
    private static string T(string s) => LanguageManager.T(s);

    public static MessageBoxResult Show(string text) => MessageBox.Show(T(text));
    public static MessageBoxResult Show(string text, string caption) => MessageBox.Show(T(text), T(caption));
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) => MessageBox.Show(T(text), T(caption), button);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBox.Show(T(text), T(caption), button, icon);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => MessageBox.Show(T(text), T(caption), button, icon, defaultResult);

    // Con owner esplicito
    public static MessageBoxResult Show(Window owner, string text) => owner != null ? MessageBox.Show(owner, T(text)) : Show(text);
    /// <summary>
    /// A null owner is allowed: the box is then shown unowned, not rejected.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string caption) => owner != null ? MessageBox.Show(owner, T(text), T(caption)) : Show(text, caption);
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button) => owner != null ? MessageBox.Show(owner, T(text), T(caption), button) : Show(text, caption, button);
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon) => owner != null ? MessageBox.Show(owner, T(text), T(caption), button, icon) : Show(text, caption, button, icon);
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => owner != null ? MessageBox.Show(owner, T(text), T(caption), button, icon, defaultResult) : Show(text, caption, button, icon, defaultResult);
}
