/*
 * Loads settings once, in the constructor, into Settings. Callers change the settings in memory
 * and persist them with Save or SaveLibrary. The folder defaults to a fixed location under local
 * application data and is created up front. Reads fall back to defaults on any failure, and writes
 * go through a uniquely named temporary file that then replaces settings.json.
 */
using System;
using System.IO;
using System.Text.Json;
using Talmerel.Models;

namespace Talmerel.Services;

public class SettingsService
{
    private readonly string _settingsDirectory;
    private readonly string _settingsPath;
    public AppSettings Settings { get; private set; }

    public SettingsService(string? dataRoot = null)
    {
        _settingsDirectory = dataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelveZo", "Talmerel");

        _settingsPath = Path.Combine(_settingsDirectory, "settings.json");

        Directory.CreateDirectory(_settingsDirectory);

        Settings = Load();
    }

    private AppSettings Load()
    {
        // Any exception, from denied access to malformed JSON, yields default settings instead of
        // propagating.
        try
        {
            if (!File.Exists(_settingsPath))
                return new AppSettings();

            var json = File.ReadAllText(_settingsPath);

            // Property names match regardless of case. A JSON null literal deserializes to null,
            // which the fallback replaces with defaults.
            return JsonSerializer.Deserialize<AppSettings>(
                       json,
                       new JsonSerializerOptions
                       {
                           PropertyNameCaseInsensitive = true
                       })
                   ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(_settingsDirectory);
        var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        var temporaryPath = _settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, json);
            // Writing the temporary file first keeps the old settings file whole if that write
            // fails. The finally block then removes any leftover temporary file.
            File.Move(temporaryPath, _settingsPath, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Saves the settings and tells whether path names another folder than the library in use; a
    /// blank path means no change. The move itself records the new path.
    /// </summary>
    public bool SaveLibrary(string path)
    {
        Save();
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // An unset library path counts as the Games folder inside the settings directory. For
        // example, with the library path unset, passing that same folder with a trailing separator
        // and different letter case returns false.
        var current = string.IsNullOrWhiteSpace(Settings.GameLibraryPath)
            ? Path.Combine(_settingsDirectory, "Games")
            : Settings.GameLibraryPath;
        return !Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(current)), StringComparison.OrdinalIgnoreCase);
    }
}
