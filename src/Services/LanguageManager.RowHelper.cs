/*
 * Adds a LanguageManager helper that packs listed strings into one array.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Text.Json;

namespace NiceExplorer.Services
{
    public static partial class LanguageManager
    {
        /// <summary>
        /// Returns the received params array unchanged.
        /// </summary>
        private static string[] X(params string[] v) { return v; }
    }
}
