using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteRadioHost;

/// <summary>
/// Persisted host settings. Currently just the COM port the radio lives on — so a Start
/// press doesn't have to re-scan every port within a couple of seconds when we already
/// know where the FT-991A is plugged in.
///
/// Lives in %APPDATA%\HamPalHost\settings.json (roaming).
/// </summary>
public sealed class HostSettings
{
    /// <summary>
    /// These JSON keys are what existing settings files contain. Renaming the property is harmless,
    /// but changing the attribute value stops old files loading.
    /// </summary>
    [JsonPropertyName("last_com_port")]
    public string? LastComPort { get; set; }

    [JsonPropertyName("last_baud_rate")]
    public int? LastBaudRate { get; set; }

    public static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HamPalHost", "settings.json");

    /// <summary>Returns default settings if no settings file exists or the file is unreadable. Never throws.</summary>
    public static HostSettings Load()
    {
        try
        {
            var path = SettingsPath;
            if (!File.Exists(path)) return new HostSettings();
            var json = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null, hence the fallback to
            // defaults.
            return JsonSerializer.Deserialize<HostSettings>(json, _opts) ?? new HostSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Settings] Could not read {SettingsPath}: {ex.Message} — starting with defaults");
            return new HostSettings();
        }
    }

    /// <summary>Write current settings to disk. Failures are logged but not thrown.</summary>
    public void Save()
    {
        try
        {
            var path = SettingsPath;
            var dir = Path.GetDirectoryName(path);
            // File.WriteAllText does not create folders, so the HamPalHost folder is made on first
            // save.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(this, _opts));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Settings] Could not write {SettingsPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared by Load and Save. Case-insensitive names let a hand-edited file with different key
    /// casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}
