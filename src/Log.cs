/*
 * Appends timestamped, level-tagged lines to one log file in the local data folder, serialized by
 * a lock and never throwing to callers. Each session starts by deleting the previous log and its
 * backup. During a session the file rolls over to a single .old backup once it grows past 2 MiB.
 * Every message and exception text passes through Redact, which masks the API address, its host
 * and the game and loader version strings.
 */
using System.Diagnostics;
using System.IO;

namespace RPLauncher;

public static class Log
{
    private static readonly object Gate = new();
    private static readonly string DirectoryPath = Path.Combine(AppInfo.LocalDataDirectory, "logs");
    private static readonly string LogPath = Path.Combine(DirectoryPath, "launcher.log");
    public static string FilePath => LogPath;

    public static void StartNewSession()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            if (File.Exists(LogPath))
                File.Delete(LogPath);

            var oldPath = LogPath + ".old";
            if (File.Exists(oldPath))
                File.Delete(oldPath);
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);
    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    public static void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{DirectoryPath}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Error("Не удалось открыть папку логов.", ex);
        }
    }

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                var file = new FileInfo(LogPath);
                // 2_097_152 bytes is 2 MiB; any earlier backup is replaced, so at most the current
                // file plus one backup exist.
                if (file.Exists && file.Length > 2_097_152)
                {
                    var backup = LogPath + ".old";
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(LogPath, backup);
                }

                var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {Redact(message)}";
                if (exception != null)
                    text += Environment.NewLine + Redact(exception.ToString());
                File.AppendAllText(LogPath, text + Environment.NewLine);
            }
        }
        catch { }
    }

    private static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // The full address is replaced before the bare host; masking the host first would break
        // the full-address match.
        var apiUrl = LauncherConfig.ApiBaseUrl;
        if (!string.IsNullOrEmpty(apiUrl))
        {
            text = text.Replace(apiUrl, "[скрыто]", StringComparison.OrdinalIgnoreCase);
            if (Uri.TryCreate(apiUrl, UriKind.Absolute, out var apiUri) && !string.IsNullOrEmpty(apiUri.Host))
                text = text.Replace(apiUri.Host, "[скрыто]", StringComparison.OrdinalIgnoreCase);
        }

        // The loader version starts with the game version ("1.20.1-47.4.29" begins with "1.20.1"),
        // so it must be replaced first or only its prefix would be masked.
        text = text.Replace(LauncherConfig.LoaderVersion, "[скрыто]", StringComparison.OrdinalIgnoreCase);
        text = text.Replace(LauncherConfig.MinecraftVersion, "[скрыто]", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
