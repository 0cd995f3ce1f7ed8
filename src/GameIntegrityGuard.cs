using System.IO;
using System.Security.Cryptography;

namespace RPLauncher;

/// <summary>
/// Last-moment precondition for the game process: re-applies the server-wins rule for
/// <c>mods/</c> and guarantees that the pinned IxdeNia client interface is present as
/// an unchanged copy of the embedded jar.
/// </summary>
public static class GameIntegrityGuard
{
    /// <summary>Throws <see cref="LauncherException"/> when the client cannot be made consistent.</summary>
    public static void Enforce(string gameDirectory, FileManifest manifest)
    {
        var mods = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(mods);

        var expectedMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ixdenia-menu.jar" };
        foreach (var file in manifest.Files)
        {
            var normalized = file.Path.Replace('\\', '/');
            if (normalized.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                && !normalized.Equals("mods/ixdenia-menu.jar", StringComparison.OrdinalIgnoreCase))
            {
                expectedMods.Add(normalized["mods/".Length..]);
            }
        }

        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(mods, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(mods, path).Replace('\\', '/');
            if (expectedMods.Contains(relative)) continue;
            try { File.Delete(path); removed++; }
            catch { throw new LauncherException("Не удалось удалить сторонний мод. Закройте Minecraft и попробуйте снова."); }
        }
        if (removed > 0) Log.Warn($"Удалено сторонних файлов из mods: {removed}.");

        var jar = Path.Combine(mods, "ixdenia-menu.jar");
        if (!File.Exists(jar) || !MatchesEmbeddedInterface(jar))
        {
            // A missing or altered menu must never be the client; reinstall the
            // embedded copy from the launcher itself.
            GameDataSync.InstallClientMod(gameDirectory);
            if (!MatchesEmbeddedInterface(jar))
            {
                throw new LauncherException("Клиентский интерфейс IxdeNia повреждён.");
            }
        }
    }

    private static bool MatchesEmbeddedInterface(string path)
    {
        try
        {
            using var embedded = typeof(GameDataSync).Assembly.GetManifestResourceStream("RPLauncher.Resources.ixdenia-menu.jar");
            if (embedded is null) return false;
            using var installed = File.OpenRead(path);
            var embeddedHash = SHA256.HashData(embedded);
            var installedHash = SHA256.HashData(installed);
            return CryptographicOperations.FixedTimeEquals(embeddedHash, installedHash);
        }
        catch { return false; }
    }
}
