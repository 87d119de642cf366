/*
 * Keeps batch scripts in one folder, each with its ScriptEntry serialized as JSON beside it under
 * the script's name plus ".json". List rebuilds entries from the folder, Import copies an existing
 * file in and picks its code page, and Create writes new text. Save, Export and ReadText convert
 * text with the entry's code page, where 65001 means UTF-8 without a byte order mark.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Calroria.Ctc.Desktop;

/// <summary>A batch script in the library, with the folders and code page it runs with.</summary>
public sealed record ScriptEntry(string Name, string FilePath, int CodePage, string WorkingDirectory, string HelperDirectory);

/// <summary>The folder of saved batch scripts; each script's settings are kept beside it as "name.bat.json".</summary>
public sealed class ScriptLibrary(string directory)
{
    public string DirectoryPath { get; } = directory;

    public IReadOnlyList<ScriptEntry> List()
    {
        // A library folder not yet created yields an empty list rather than an error.
        if (!Directory.Exists(DirectoryPath)) return [];
        return Directory.EnumerateFiles(DirectoryPath)
            .Where(IsScript)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var entry = new ScriptEntry(Path.GetFileName(path), path, 65001, DirectoryPath, "");
                // Without a readable, valid settings file the defaults stay: UTF-8, the library
                // folder as working folder and no helper folder.
                try { entry = JsonSerializer.Deserialize<ScriptEntry>(File.ReadAllText(path + ".json")) ?? entry; }
                catch (Exception ex) when (ex is IOException or JsonException) { }
                // Name and path always come from the script file found, whatever the settings file
                // holds.
                return entry with { Name = Path.GetFileName(path), FilePath = path };
            })
            .ToList();
    }

    public ScriptEntry Import(string source)
    {
        var name = Path.GetFileName(source);
        ValidateName(name);
        var bytes = File.ReadAllBytes(source);
        int codePage;
        // This decoder throws on invalid bytes, so only valid UTF-8 gets 65001; anything else is
        // taken to use the current culture's OEM code page. The bytes are copied unchanged either
        // way.
        try { new UTF8Encoding(false, true).GetString(bytes); codePage = 65001; }
        catch (DecoderFallbackException) { codePage = System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage; }
        // The working folder becomes the folder the script was imported from.
        var entry = new ScriptEntry(name, Path.Combine(DirectoryPath, name), codePage, Path.GetDirectoryName(Path.GetFullPath(source))!, "");
        // A name clash fails before the folder is created or anything is written.
        if (File.Exists(entry.FilePath)) throw new IOException($"Your library already holds a script named {name}.");
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllBytes(entry.FilePath, bytes);
        WriteSettings(entry);
        return entry;
    }

    public ScriptEntry Create(string name, string text, string workingFolder, string helperFolder, int codePage)
    {
        ValidateName(name);
        var entry = new ScriptEntry(name, Path.Combine(DirectoryPath, name), codePage, workingFolder, helperFolder);
        if (File.Exists(entry.FilePath)) throw new IOException($"Your library already holds a script named {name}.");
        Directory.CreateDirectory(DirectoryPath);
        Save(entry, text);
        return entry;
    }

    public static void Save(ScriptEntry entry, string text)
    {
        Export(entry.FilePath, text, entry.CodePage);
        WriteSettings(entry);
    }

    public static void Export(string path, string text, int codePage) => File.WriteAllText(path, text, Encoding(codePage));

    public static string ReadText(ScriptEntry entry) => File.ReadAllText(entry.FilePath, Encoding(entry.CodePage));

    public static void ValidateName(string name)
    {
        // The invalid file-name characters include the path separators, so a name with a folder
        // part is rejected as well.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !IsScript(name))
            throw new ArgumentException("Name the script as a file name ending in .bat or .cmd, without folders or the characters \\ / : * ? \" < > |.");
    }

    private static bool IsScript(string path) =>
        Path.GetExtension(path).Equals(".bat", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".cmd", StringComparison.OrdinalIgnoreCase);

    private static void WriteSettings(ScriptEntry entry) => File.WriteAllText(entry.FilePath + ".json", JsonSerializer.Serialize(entry));

    private static Encoding Encoding(int codePage)
    {
        if (codePage == 65001) return new UTF8Encoding(false);
        // Legacy code pages such as OEM ones come from the code-pages provider, which must be
        // registered before GetEncoding can return them.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(codePage);
    }
}
