/*
 * Keeps user settings as named values under one per-user registry key, with booleans stored as
 * DWORD 1 or 0. Readers return the fallback or null when the key, value or expected type is
 * missing, and every registry exception is swallowed.
 */
using Microsoft.Win32;

namespace gallaVan.Services;

/// <summary>
/// User UI settings in HKCU\Software\gallaVan.
/// </summary>
public static class Settings
{
    private const string Path = @"Software\gallaVan";

    public static bool GetBool(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Path);
            // Any nonzero DWORD reads as true; a value of another type, such as a string, yields
            // the fallback.
            return key?.GetValue(name) is int value ? value != 0 : fallback;
        }
        catch { return fallback; }
    }

    public static void SetBool(string name, bool value)
    {
        try
        {
            // CreateSubKey makes the key on first write, whereas readers use OpenSubKey, which
            // gives null before then.
            using var key = Registry.CurrentUser.CreateSubKey(Path);
            key?.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    public static string? GetString(string name)
    {
        try { using var key = Registry.CurrentUser.OpenSubKey(Path); return key?.GetValue(name) as string; }
        catch { return null; }
    }

    public static void SetString(string name, string? value)
    {
        // Write failures are ignored, so a setting may silently not persist. Null clears it.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Path);
            if (value is null) key?.DeleteValue(name, false); else key?.SetValue(name, value);
        }
        catch { }
    }
}
