/*
 * Keeps the user's launcher settings as indented JSON in the per-user local data folder. Load
 * takes the most recently written of the current file and two older locations, normalizes it,
 * rewrites it through Save and then deletes the other copies. If nothing readable exists, it saves
 * and returns normalized defaults. Save tries the local data path first and falls back to a file
 * in the default game folder, throwing only when both writes fail.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RPLauncher;

public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public string Username { get; set; } = "Player";
    public int MemoryMb { get; set; } = 4096;
    public string GameDirectory { get; set; } = DefaultGameDirectory;
    public string JavaPath { get; set; } = "";
    public bool HideLauncher { get; set; } = true;

    public const string DefaultGameDirectory = @"C:\RPLauncher";

    public string GameRoot => GameDirectory;
    public static string FilePath => Path.Combine(AppInfo.LocalDataDirectory, "settings.json");
    public static string LegacyFilePath => Path.Combine(DefaultGameDirectory, "launcher-data", "settings.json");
    public static string OldAppDataFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RPLauncher",
        "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            // Missing files are dropped and the newest by write time comes first, so an older copy
            // in another location never overrides a fresh one.
            var candidatePaths = new[] { FilePath, LegacyFilePath, OldAppDataFilePath }
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();
            if (candidatePaths.Length > 0)
            {
                var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(candidatePaths[0]), JsonOptions);
                if (settings is not null)
                {
                    var normalized = settings.Normalize();
                    try
                    {
                        var savedPath = normalized.Save();
                        // Other copies are deleted only after Save returned, and the copy it wrote
                        // stays; if Save threw, every file stays and the loaded settings are still returned.
                        foreach (var path in candidatePaths.Where(p => !SamePath(p, savedPath)))
                            TryDelete(path);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Не удалось перенести настройки в безопасное место.", ex);
                    }

                    return normalized;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Не удалось прочитать настройки, используются значения по умолчанию.", ex);
        }

        // Reached when no file exists, deserialization gives null or reading failed; a failed save
        // of the defaults is ignored so startup still gets settings.
        var defaults = new LauncherSettings().Normalize();
        try { defaults.Save(); } catch { }
        return defaults;
    }

    public string Save()
    {
        var json = JsonSerializer.Serialize(this, JsonOptions);
        // The first path written successfully ends the loop and is returned, so the legacy path is
        // used only when the local data path fails.
        var paths = new[] { FilePath, LegacyFilePath }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        Exception? lastError = null;
        foreach (var path in paths)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, json);
                return path;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log.Warn("Не удалось сохранить настройки.", ex);
            }
        }

        throw new IOException("Не удалось сохранить настройки лаунчера.", lastError);
    }

    /// <summary>
    /// A shallow copy is enough because every property is a string, int or bool, so changing the
    /// clone leaves the original untouched.
    /// </summary>
    public LauncherSettings Clone() => (LauncherSettings)MemberwiseClone();

    public LauncherSettings Normalize()
    {
        Username = string.IsNullOrWhiteSpace(Username) ? "Player" : Username.Trim();
        // Zero or negative becomes 4096, then the value is held to 2048–16384; for example 1024
        // becomes 2048 and 32000 becomes 16384.
        MemoryMb = Math.Clamp(MemoryMb <= 0 ? 4096 : MemoryMb, 2048, 16384);
        // Trailing separators are stripped, so "D:\Games\" is stored as "D:\Games"; a drive root
        // keeps its separator, as a bare "D:" would mean that drive's current folder.
        GameDirectory = string.IsNullOrWhiteSpace(GameDirectory) ? DefaultGameDirectory : GameDirectory.Trim().TrimEnd('\\', '/');
        if (GameDirectory.EndsWith(':')) GameDirectory += @"\";
        JavaPath = (JavaPath ?? "").Trim();
        return this;
    }

    private static bool SamePath(string left, string right)
    {
        // Full paths are compared case-insensitively so that a differently spelled reference to
        // the current settings file is not deleted as an old copy.
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
