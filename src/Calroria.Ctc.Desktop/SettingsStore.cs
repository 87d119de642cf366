/*
 * Stores user settings as indented JSON under the local application data folder, returning
 * defaults when no file exists and writing through a temporary file.
 */
using System.IO;
using System.Text.Json;

namespace Calroria.Ctc.Desktop;

public sealed record UserSettings(
    int SchemaVersion = 1,
    string Board = "CTC2",
    string RawAddress = "50",
    string HubAddress = "50",
    string PmicAddress = "48",
    string SpdAddress = "50",
    bool SaveAddresses = false,
    string RcdAddress = "58",
    int HubPollIntervalSeconds = 5);

public static class SettingsStore
{
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Calroria",
        "CtcUtility");

    public static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public static UserSettings Load()
    {
        // A missing file is not an error: a first run gets the record's default values.
        if (!File.Exists(FilePath)) return new UserSettings();
        var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath))
                       ?? throw new InvalidDataException("Settings file is empty.");
        // Any schema version other than 1 throws rather than returning settings from another
        // format.
        return settings.SchemaVersion == 1
            ? settings
            : throw new InvalidDataException("Settings were written by an unsupported application version.");
    }

    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // The file is written to a temporary path first and then replaces settings.json, so an
        // interrupted write leaves the previous file untouched.
        File.Move(tempPath, FilePath, overwrite: true);
    }
}
