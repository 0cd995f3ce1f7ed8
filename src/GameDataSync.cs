/*
 * Brings the game directory into line with a server-signed file list, then installs a client jar
 * embedded in the launcher. SyncAsync fetches the manifest envelope, base64-decodes the payload,
 * checks the signature over those exact bytes, deserializes it, and has ValidateManifest turn it
 * into a case-insensitive map of safe relative paths. DownloadMissingAsync walks that map, keeps
 * files whose size and SHA-256 already match, and fetches the rest through temporary files;
 * RemoveUnexpectedFiles then deletes anything under the managed roots that is not in the map. A
 * shared temporaryFiles list lets the final cleanup delete partial downloads whichever step fails.
 * WriteClientSession and RemoveClientSession create and delete a per-launch properties file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RPLauncher;

/// <summary>
/// Downloads, verifies and installs the pinned client data package.
/// The server is authoritative: local files inside managed roots that are absent from
/// the signed manifest are removed before the game is started.
/// </summary>
public static class GameDataSync
{
    /// <summary>
    /// Top-level folders the launcher owns. Every manifest entry must start with one of them, and
    /// any file inside them that the manifest does not list is deleted.
    /// </summary>
    private static readonly string[] ManagedRoots =
    {
        "mods", "config", "defaultconfigs", "resourcepacks", "shaderpacks"
    };

    /// <summary>
    /// File names a manifest may never deliver, compared case-insensitively against the last path
    /// segment in IsBlocked.
    /// </summary>
    private static readonly string[] BlockedFiles =
    {
        "servers.dat", "servers.dat_old", "launcher_profiles.json", "launcher_accounts.json", "usercache.json"
    };

    /// <summary>
    /// Case-insensitive binding lets manifest JSON keys match property names regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// report receives a percentage from 0 to 100 and a user-facing message. The returned manifest
    /// is the deserialized one, not the normalized path map.
    /// </summary>
    public static async Task<FileManifest> SyncAsync(
        LauncherSettings settings,
        ApiClient api,
        string accessToken,
        Action<double?, string> report,
        CancellationToken cancellationToken)
    {
        // A single absolute base is needed because ValidateManifest's containment check and the
        // relative-path computations during cleanup both depend on it.
        var gameDirectory = Path.GetFullPath(settings.GameDirectory);
        Directory.CreateDirectory(gameDirectory);
        // These run before any network call, so a leftover server list or session file is removed
        // even if syncing later fails.
        RemoveServerList(gameDirectory);
        RemoveClientSession(gameDirectory);

        report(0, "Проверяем подпись сборки…");
        ManifestEnvelope envelope;
        // Cancellation and ApiException propagate unchanged. Any other failure during the fetch
        // becomes a generic "server unavailable" LauncherException that wraps the cause.
        try
        {
            envelope = await api.GetManifestAsync(accessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new LauncherException(
                "Сервер файлов временно недоступен. Попробуйте запустить игру позже.", exception);
        }

        byte[] payloadBytes;
        // Invalid base64 raises FormatException, which is reported as a corrupted manifest.
        try { payloadBytes = Convert.FromBase64String(envelope.Payload); }
        catch (FormatException exception) { throw new LauncherException("Сервер вернул повреждённый манифест сборки.", exception); }

        // The signature is checked over the decoded bytes before parsing, so the JSON that gets
        // deserialized is exactly what was signed.
        if (!ManifestVerifier.Verify(payloadBytes, envelope.Signature))
        {
            throw new LauncherException("Подпись сборки не прошла проверку. Запуск остановлен в целях безопасности.");
        }

        FileManifest manifest;
        try
        {
            // A literal JSON null deserializes to null. Throwing JsonException here routes that
            // case through the same catch as malformed JSON.
            manifest = JsonSerializer.Deserialize<FileManifest>(payloadBytes, ManifestJson)
                       ?? throw new JsonException("Пустой манифест.");
        }
        catch (Exception exception)
        {
            throw new LauncherException("Манифест сборки повреждён.", exception);
        }

        // Validation throws on the first bad entry, before any download or deletion, so a manifest
        // with a single invalid path changes nothing on disk.
        var expected = ValidateManifest(manifest, gameDirectory);
        report(4, $"Проверяем файлы сборки… {manifest.Files.Count}");

        // Holds temporary download paths. Each entry is removed after its file is moved into
        // place, so the finally block only sees leftovers.
        var temporaryFiles = new List<string>();

        try
        {
            // This phase owns the progress range from 4 to 91.
            await DownloadMissingAsync(api, accessToken, gameDirectory, manifest, expected, temporaryFiles, report, cancellationToken)
                .ConfigureAwait(false);

            report(91, "Удаляем лишние файлы…");
            // This is reached only when every download succeeded. Any earlier exception skips
            // deletion, so a failed sync never prunes local files.
            RemoveUnexpectedFiles(gameDirectory, expected, temporaryFiles);
            cancellationToken.ThrowIfCancellationRequested();

            report(96, "Устанавливаем клиент IxdeNia…");
            // The jar is written after pruning, and RemoveUnexpectedFiles exempts its path, so the
            // jar survives even though it comes from the launcher rather than the manifest.
            InstallClientMod(gameDirectory);
            RemoveServerList(gameDirectory);
            report(100, "Сборка готова.");
        }
        finally
        {
            // Runs on success and on failure. Delete errors are swallowed so they cannot replace
            // the original exception.
            foreach (var temporary in temporaryFiles)
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { /* stale temporary files are removed on the next launch */ }
            }
        }

        return manifest;
    }

    /// <summary>
    /// Keys are normalized forward-slash paths in an OrdinalIgnoreCase map, so "Mods/A.jar" and
    /// "mods/a.jar" count as duplicates and are rejected.
    /// </summary>
    private static Dictionary<string, ManifestFile> ValidateManifest(FileManifest manifest, string gameDirectory)
    {
        if (manifest.Files is null)
        {
            throw new LauncherException("В манифесте отсутствует список файлов.");
        }

        var result = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        // The root ends in exactly one separator, so the StartsWith test cannot accept a sibling
        // folder. For example, "C:\game" does not prefix-match "C:\game2\x".
        var root = Path.GetFullPath(gameDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;

        foreach (var file in manifest.Files)
        {
            var relative = NormalizeRelative(file.Path);
            if (relative is null || !IsManagedPath(relative) || IsBlocked(relative))
            {
                throw new LauncherException("Манифест содержит недопустимый путь файла.");
            }
            // The upper bound is 2 GiB, or 2,147,483,648 bytes. Negative sizes are rejected too.
            if (file.Size is < 0 or > 2L * 1024 * 1024 * 1024)
            {
                throw new LauncherException("Манифест содержит файл недопустимого размера.");
            }
            // 64 hex characters are the 32-byte SHA-256 digest. Letter case is free because
            // MatchesAsync compares case-insensitively.
            if (string.IsNullOrEmpty(file.Sha256) || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
            {
                throw new LauncherException("Манифест содержит некорректную контрольную сумму.");
            }

            // After normalization, the resolved absolute path must still lie inside the game
            // directory.
            var destination = Path.GetFullPath(Path.Combine(gameDirectory, relative));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherException("Манифест содержит небезопасный путь.");
            }

            // The with-expression stores a copy whose Path is the normalized form, so later
            // lookups and downloads use that spelling.
            if (!result.TryAdd(relative, file with { Path = relative }))
            {
                throw new LauncherException("Манифест содержит повторяющиеся файлы.");
            }
        }
        return result;
    }

    private static async Task DownloadMissingAsync(
        ApiClient api,
        string accessToken,
        string gameDirectory,
        FileManifest manifest,
        Dictionary<string, ManifestFile> expected,
        List<string> temporaryFiles,
        Action<double?, string> report,
        CancellationToken cancellationToken)
    {
        // Max avoids division by zero for an empty manifest.
        var total = Math.Max(expected.Count, 1);
        var index = 0;

        foreach (var (relative, file) in expected)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var destination = Path.GetFullPath(Path.Combine(gameDirectory, relative));
            // An existing file with matching size and hash is kept without any network request.
            // Progress still advances by one slot.
            if (File.Exists(destination) && await MatchesAsync(destination, file, cancellationToken).ConfigureAwait(false))
            {
                // index is incremented before the division, so the value reflects completed files.
                // For example, 3 of 10 gives 4 + 87 × 3 / 10 = 30.1.
                report(4 + 87.0 * ++index / total, $"Проверяем файлы… {index} из {total}");
                continue;
            }

            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The temporary file sits beside its destination, so the final move stays within one
            // directory. It is registered before downloading so that a partial file is deleted if
            // the download throws.
            var temporary = destination + ".ixdenia";
            temporaryFiles.Add(temporary);

            // Overall progress within this file's reserved slice; real bytes per file.
            var slotStart = 4 + 87.0 * index / total;
            // Each file gets an equal slice of the 87 points. With total 10 and index 3, slotStart
            // is 30.1, slotSize is 8.7, and a half-downloaded file reports 34.45.
            var slotSize = 87.0 / total;
            var baseDetail = "Загружаем " + Path.GetFileName(relative);

            await api.DownloadFileAsync(accessToken, relative, temporary, (downloaded, contentLength) =>
            {
                // An unknown or zero length leaves progress at the slot start. Clamping keeps
                // over-reported byte counts inside the slot.
                var fraction = contentLength is > 0
                    ? Math.Clamp((double)downloaded / contentLength.Value, 0, 1)
                    : 0;
                report(slotStart + slotSize * fraction,
                    contentLength is > 0
                        ? $"{baseDetail}… {JavaResolver.FormatBytes(downloaded)} из {JavaResolver.FormatBytes(contentLength.Value)}"
                        : $"{baseDetail}… {JavaResolver.FormatBytes(downloaded)}");
            }, cancellationToken).ConfigureAwait(false);

            var downloaded = new FileInfo(temporary);
            // The cheap size check runs before hashing. MatchesAsync repeats it as well.
            if (!downloaded.Exists || downloaded.Length != file.Size)
            {
                throw new LauncherException($"Файл «{relative}» загружен не полностью.");
            }
            if (!await MatchesAsync(temporary, file, cancellationToken).ConfigureAwait(false))
            {
                throw new LauncherException($"Файл «{relative}» повреждён при загрузке.");
            }

            // overwrite replaces a stale or mismatched local copy in a single move.
            File.Move(temporary, destination, overwrite: true);
            temporaryFiles.Remove(temporary);
            report(4 + 87.0 * ++index / total, $"Проверяем файлы… {index} из {total}");
        }
    }

    /// <summary>
    /// Returns false for a missing file, a size mismatch, a hash mismatch or any I/O error. Only
    /// cancellation propagates to the caller.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != file.Size) return false;
            // Opened for asynchronous reads with an 81,920-byte buffer. FileShare.Read lets other
            // readers open the file while it is hashed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Convert.ToHexString yields uppercase, so the comparison ignores case to accept
            // lowercase manifest hashes.
            return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    private static void RemoveUnexpectedFiles(
        string gameDirectory,
        Dictionary<string, ManifestFile> expected,
        IReadOnlyCollection<string> temporaryFiles)
    {
        // Temporary files still registered for the launcher's own downloads are skipped during the
        // scan.
        var ownTemporary = new HashSet<string>(temporaryFiles, StringComparer.OrdinalIgnoreCase);

        foreach (var root in ManagedRoots)
        {
            var directory = Path.Combine(gameDirectory, root);
            if (!Directory.Exists(directory)) continue;

            foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (ownTemporary.Contains(path)) continue;
                // The path is rebuilt relative to the game directory with forward slashes to match
                // the dictionary keys, for example "mods/sub/a.jar".
                var relative = Path.GetRelativePath(gameDirectory, path).Replace(Path.DirectorySeparatorChar, '/')
                    .Replace(Path.AltDirectorySeparatorChar, '/');
                // The embedded client jar is exempt whether or not the manifest lists it.
                if (relative.Equals("mods/ixdenia-menu.jar", StringComparison.OrdinalIgnoreCase)) continue;
                if (expected.ContainsKey(relative)) continue;

                // A failed delete is ignored and pruning continues with the next file.
                try { File.Delete(path); }
                catch { /* another process may still hold a stale file; the next verification (or its launch) catches up */ }
            }
        }

        // Remove now-empty directories inside managed roots (bottom-up).
        foreach (var root in ManagedRoots)
        {
            var directory = Path.Combine(gameDirectory, root);
            if (Directory.Exists(directory)) RemoveEmptyDirectories(directory, gameDirectory);
        }
    }

    /// <summary>
    /// Recurses depth-first, so child folders are removed before their parent's emptiness is
    /// checked. The equality test prevents deleting the game directory itself.
    /// </summary>
    private static void RemoveEmptyDirectories(string directory, string gameDirectory)
    {
        try
        {
            // An exception anywhere in this subtree stops work on that branch silently.
            foreach (var child in Directory.EnumerateDirectories(directory)) RemoveEmptyDirectories(child, gameDirectory);
            if (!Directory.EnumerateFileSystemEntries(directory).Any()
                && !Path.GetFullPath(directory).Equals(Path.GetFullPath(gameDirectory), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(directory);
            }
        }
        catch { /* not empty or locked */ }
    }

    private static bool IsManagedPath(string relative)
    {
        // Only the first segment counts. "mods/sub/a.jar" yields "mods", and a path without a
        // slash is compared whole.
        var slash = relative.IndexOf('/');
        var root = slash >= 0 ? relative[..slash] : relative;
        return ManagedRoots.Contains(root, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Normalizes a manifest path to a safe relative POSIX path, or returns null if invalid.</summary>
    private static string? NormalizeRelative(string? value)
    {
        // Blank input is rejected. A non-null result is a slash-separated path with no leading
        // slash.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Backslashes become slashes and leading slashes are dropped, so "\\mods\\a.jar" becomes
        // "mods/a.jar".
        var slashed = value.Replace('\\', '/').TrimStart('/');
        if (slashed.Length == 0 || slashed.EndsWith('/')) return null;
        if (slashed.Contains('\0')) return null;
        // Paths longer than 240 characters are rejected before splitting.
        if (slashed.Length > 240) return null;
        var parts = slashed.Split('/');
        // Empty, "." and ".." segments are rejected, so "mods//a.jar" and "mods/../x" both return
        // null.
        if (parts.Any(part => part is "" or "." or ".."))
        {
            return null;
        }
        // Reject absolute paths and drive designators explicitly.
        if (Path.IsPathRooted(slashed) || slashed.Contains(':')) return null;
        // Rejoining the checked segments returns the same forward-slash form that the map keys and
        // RemoveUnexpectedFiles use.
        return string.Join('/', parts);
    }

    private static bool IsBlocked(string relative)
    {
        // Converting to platform separators lets GetFileName return the last segment on any OS.
        var name = Path.GetFileName(relative.Replace('/', Path.DirectorySeparatorChar));
        if (BlockedFiles.Any(blocked => blocked.Equals(name, StringComparison.OrdinalIgnoreCase))) return true;
        // Log and crash-report folders are refused as prefixes, independent of the managed-root
        // check.
        return relative.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
               || relative.StartsWith("crash-reports/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also called by GameIntegrityGuard.Enforce when the installed jar is missing or differs from
    /// the embedded one.
    /// </summary>
    public static void InstallClientMod(string gameDirectory)
    {
        var mods = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(mods);
        var destination = Path.Combine(mods, "ixdenia-menu.jar");
        // Writing to a temporary file and then moving it means the destination never holds a
        // half-written jar.
        var temporary = destination + ".tmp";

        using var embedded = typeof(GameDataSync).Assembly.GetManifestResourceStream("RPLauncher.Resources.ixdenia-menu.jar");
        if (embedded is null)
        {
            throw new LauncherException("Клиентский интерфейс IxdeNia не найден в лаунчере.");
        }

        try
        {
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The inner using closes the output stream before the move, so the file is no
                // longer held open.
                embedded.CopyTo(output);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        catch (IOException exception)
        {
            // Only IOException is translated into the "close the game and retry" message. Other
            // exceptions propagate unchanged.
            throw new LauncherException("Не удалось установить интерфейс IxdeNia. Закройте Minecraft и попробуйте снова.", exception);
        }
        finally
        {
            // Removes the temporary file when the copy or the move failed.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { /* temporary jar cannot affect a later game start */ }
        }

        // Earlier builds used a hash-named file. Remove only our own stale jars.
        try
        {
            // Files matching this pattern other than the destination are deleted. Each failure is
            // ignored individually, and the outer catch also covers enumeration errors.
            foreach (var legacy in Directory.EnumerateFiles(mods, "ixdenia-menu-*.jar"))
            {
                if (!string.Equals(legacy, destination, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(legacy); } catch { /* still loaded; next launch retries */ }
            }
        }
        catch { /* cleanup is opportunistic */ }
    }

    /// <summary>
    /// Writes the per-launch session the client mod uses for the pass-through login.
    /// Written right before the game process starts and removed as soon as it exits.
    /// </summary>
    public static void WriteClientSession(string gameDirectory, int proxyPort, string gameToken)
    {
        // The file lives under config, a managed root, so RemoveUnexpectedFiles would delete it
        // during a sync unless the manifest lists it.
        var configDirectory = Path.Combine(gameDirectory, "config");
        Directory.CreateDirectory(configDirectory);
        var destination = Path.Combine(configDirectory, "ixdenia-client.properties");
        // server_address points the client at a loopback proxy on the given port. game_token
        // carries the session token in plain text.
        var content = new System.Text.StringBuilder()
            .AppendLine("# IxdeNia client session. Removed after the game closes.")
            .AppendLine($"site_url={LauncherConfig.ClientSiteUrl}")
            .AppendLine($"server_address=127.0.0.1:{proxyPort}")
            .AppendLine($"game_token={gameToken}")
            .ToString();

        var temporary = destination + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark. The temporary file is then moved over the
        // destination.
        File.WriteAllText(temporary, content, new System.Text.UTF8Encoding(false));
        File.Move(temporary, destination, overwrite: true);
    }

    public static void RemoveClientSession(string gameDirectory)
    {
        // Errors are ignored, so callers such as SyncAsync never fail because of this cleanup.
        try
        {
            var file = Path.Combine(gameDirectory, "config", "ixdenia-client.properties");
            if (File.Exists(file)) File.Delete(file);
        }
        catch { /* a leftover session only points at a dead proxy port */ }
    }

    public static void RemoveServerList(string gameDirectory)
    {
        try
        {
            // Both the server list and its backup copy are deleted whenever they exist.
            var file = Path.Combine(gameDirectory, "servers.dat");
            if (File.Exists(file)) File.Delete(file);
            var backup = Path.Combine(gameDirectory, "servers.dat_old");
            if (File.Exists(backup)) File.Delete(backup);
        }
        catch { /* a leftover file is harmless and will be removed next launch */ }
    }
}
