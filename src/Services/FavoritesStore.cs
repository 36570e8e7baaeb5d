/*
 * Persists the favorites list as indented JSON in a per-user application data folder, with
 * passwords encrypted by Windows DPAPI for the current user. Load and Save never throw: read
 * failures give an empty list and write failures are dropped silently.
 */
using NiceExplorer.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;

namespace NiceExplorer.Services;

/// <summary>Salva/legge l'elenco dei preferiti in %AppData%\NiceExplorer\favorites.json.</summary>
public static class FavoritesStore
{
    static string Dir => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "NiceExplorer");
    static string FilePath => Path.Combine(Dir, "favorites.json");

    public static List<FavoriteEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<FavoriteEntry>();
            string json = File.ReadAllText(FilePath);
            // A missing file, invalid JSON or a literal null all give an empty list.
            return JsonSerializer.Deserialize<List<FavoriteEntry>>(json) ?? new List<FavoriteEntry>();
        }
        catch { return new List<FavoriteEntry>(); }
    }

    public static void Save(List<FavoriteEntry> items)
    {
        try
        {
            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Dir);
            string json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    // Cifratura delle password dentro favorites.json (DPAPI, per utente di Windows).
    public static string EncryptPassword(string plain)   // vuoto se non c'è password
    {
        if (string.IsNullOrEmpty(plain)) return "";
        // CurrentUser scope means only the same Windows account can decrypt the result; no extra
        // entropy is added.
        byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    public static string DecryptPassword(string encB64)  // "" se il dato è vuoto o non valido
    {
        if (string.IsNullOrEmpty(encB64)) return "";
        try
        {
            byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(encB64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch { return ""; }
    }
}
