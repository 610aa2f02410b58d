/*
 * Keeps the UI language as one of two codes: it reads the choice from a JSON file under the
 * storage root at startup and applies it by setting the current and default thread cultures.
 * ApplySavedOrDefault applies without saving, while SetAndSave applies and writes the file. Every
 * input passes through Normalize, and read or write failures are swallowed, so the language still
 * takes effect in memory.
 */
using System.Globalization;
using System.Text.Json;

namespace TimeControl.Shared.Localization;

/// <summary>
/// Persists and applies the shared UI language (English / Arabic).
/// Does not change Windows OS regional settings.
/// </summary>
public static class UiLocale
{
    public const string English = "en";
    public const string Arabic = "ar";

    /// <summary>
    /// Stays Arabic until Apply first runs, so IsArabic is true before startup code applies a
    /// setting.
    /// </summary>
    public static string CurrentCode { get; private set; } = Arabic;
    public static bool IsArabic => CurrentCode.StartsWith(Arabic, StringComparison.OrdinalIgnoreCase);

    public static string UiFontFamily => IsArabic ? "Segoe UI, Tahoma" : "Segoe UI, Tahoma";

    public static string ConfigPath => Path.Combine(StoragePaths.RootDirectory, "ui.json");

    public static void ApplySavedOrDefault()
    {
        var saved = TryReadSaved();
        Apply(saved ?? Arabic, persist: false);
    }

    public static void SetAndSave(string cultureCode)
    {
        Apply(cultureCode, persist: true);
    }

    public static void Apply(string cultureCode, bool persist)
    {
        var normalized = Normalize(cultureCode);
        CurrentCode = normalized;
        var ci = normalized == Arabic ? CultureInfo.GetCultureInfo("ar-SA") : CultureInfo.GetCultureInfo("en-US");
        // Setting the default thread cultures too means threads started later get this culture,
        // not only the calling thread.
        CultureInfo.DefaultThreadCurrentCulture = ci;
        CultureInfo.DefaultThreadCurrentUICulture = ci;
        CultureInfo.CurrentCulture = ci;
        CultureInfo.CurrentUICulture = ci;
        if (persist) Save(normalized);
    }

    private static string Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return Arabic;
        // Blank input falls back to Arabic, and any other code that is not Arabic maps to English.
        // For example, "AR-eg" gives "ar" and "fr-FR" gives "en".
        return code.StartsWith(Arabic, StringComparison.OrdinalIgnoreCase) ? Arabic : English;
    }

    private static string? TryReadSaved()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            var json = File.ReadAllText(ConfigPath);
            var cfg = JsonSerializer.Deserialize<UiConfig>(json, JsonOptions);
            // An empty or whitespace Culture in the file counts as missing, so the caller falls
            // back to Arabic.
            return string.IsNullOrWhiteSpace(cfg?.Culture) ? null : cfg!.Culture;
        }
        catch
        {
            return null;
        }
    }

    private static void Save(string code)
    {
        try
        {
            StoragePaths.EnsureDirectories();
            var json = JsonSerializer.Serialize(new UiConfig { Culture = code }, JsonOptions);
            File.WriteAllText(ConfigPath, json);
            ProgramDataAcl.EnsureSecure();
        }
        catch
        {
            // Preferences are still applied for the current session.
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class UiConfig
    {
        public string Culture { get; set; } = Arabic;
    }
}
