/*
 * Finds a Java executable for two jobs: running component installers, which need major version 17,
 * and launching the game, where a path from settings is taken without any check. Candidates come
 * from the settings path, java.exe files under the game's runtime folder, a caller-supplied
 * choice, and JAVA_HOME or PATH. Each candidate is version-checked by running it with -version and
 * parsing the output, and the result is cached per path and modification time. When no fitting
 * Java is found, the installer path downloads a JRE archive, checks its SHA-256 when a checksum is
 * published, and unpacks it into runtime/java17, which later searches rank first.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RPLauncher;

/// <summary>
/// Forge 1.20.1: берём Java из настроек или из папки runtime; иначе скачиваем Java 17 (Adoptium) в runtime/java17.
/// </summary>
public static class JavaResolver
{
	/// <summary>
	/// Minimum major version for every search below; the installer path also prefers a system Java
	/// of exactly this version over a newer one.
	/// </summary>
	private const int RequiredJava = 17;

	/// <summary>
	/// Keyed case-insensitively by path; an entry is reused only while the file's last-write time
	/// still matches, so replacing the executable forces a new probe.
	/// </summary>
	private static readonly Dictionary<string, (long Ticks, int Major)> Cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Путь к пользовательской Java: java.exe, javaw.exe или папка jre (проверяем существование).</summary>
	public static string? NormalizeJavaPath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		// Surrounding quotes are stripped so a pasted quoted path still resolves.
		var trimmed = path.Trim().Trim('"');
		try
		{
			// A directory is treated as a Java home: bin\java.exe is tried first, then java.exe
			// directly inside it, otherwise null.
			if (Directory.Exists(trimmed))
			{
				var fromDir = Path.Combine(trimmed, "bin", "java.exe");
				if (File.Exists(fromDir))
				{
					return fromDir;
				}

				var rootJava = Path.Combine(trimmed, "java.exe");
				return File.Exists(rootJava) ? rootJava : null;
			}

			if (!File.Exists(trimmed))
			{
				return null;
			}

			// javaw.exe is swapped for a sibling java.exe when one exists; any other existing file
			// is returned unchanged, whatever its name.
			if (string.Equals(Path.GetFileName(trimmed), "javaw.exe", StringComparison.OrdinalIgnoreCase))
			{
				var dir = Path.GetDirectoryName(trimmed)!;
				var withConsole = Path.Combine(dir, "java.exe");
				if (File.Exists(withConsole))
				{
					return withConsole;
				}
			}

			return trimmed;
		}
		catch
		{
			// Any exception from the path or file checks gives null instead of propagating.
			return null;
		}
	}

	/// <summary>Предпочитаем javaw.exe — Minecraft без чёрного окна консоли.</summary>
	public static string ToWindowlessJava(string javaPath)
	{
		try
		{
			// Only a file named java.exe is converted, and only when javaw.exe sits beside it;
			// every other case returns the input.
			if (!string.Equals(Path.GetFileName(javaPath), "java.exe", StringComparison.OrdinalIgnoreCase))
			{
				return javaPath;
			}

			var dir = Path.GetDirectoryName(javaPath);
			if (string.IsNullOrEmpty(dir))
			{
				return javaPath;
			}

			var windowless = Path.Combine(dir, "javaw.exe");
			return File.Exists(windowless) ? windowless : javaPath;
		}
		catch
		{
			return javaPath;
		}
	}

	/// <summary>Сначала пользовательский путь, затем runtime из предыдущего запуска, затем Java 17.</summary>
	public static async Task<string> ResolveForInstallerAsync(
		LauncherSettings settings,
		string gameDirectory,
		HttpClient http,
		Action<double?, string> report,
		CancellationToken cancellationToken)
	{
		var userJava = NormalizeJavaPath(settings.JavaPath);
		if (userJava is not null)
		{
			var major = await GetMajorVersionAsync(userJava, cancellationToken).ConfigureAwait(false);
			if (major >= RequiredJava)
			{
				return userJava;
			}

			// A major of 0 means the probe failed, so the warning is logged only for a real older
			// version.
			if (major > 0)
			{
				Log.Warn($"Java {major} из настроек не подходит для установки компонентов, ищем Java 17.");
			}
		}

		var cached = await FindBundledJavaAsync(gameDirectory, RequiredJava, cancellationToken).ConfigureAwait(false);
		if (cached is not null)
		{
			return cached;
		}

		var system = FindSystemJava();
		var systemMajor = 0;
		if (system is not null)
		{
			systemMajor = await GetMajorVersionAsync(system, cancellationToken).ConfigureAwait(false);
			// Only exactly 17 is accepted here; a newer system Java is kept solely as a fallback
			// if the download fails.
			if (systemMajor == RequiredJava)
			{
				return system;
			}

			if (systemMajor > RequiredJava)
			{
				Log.Info($"Найдена Java {systemMajor}; используем проверенную Java 17.");
			}
		}

		try
		{
			return await DownloadJavaAsync(gameDirectory, http, report, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException && system is not null && systemMajor > RequiredJava)
		{
			Log.Warn("Не удалось скачать Java 17, используем системную Java.", ex);
			return system;
		}
	}

	/// <summary>Java для запуска Minecraft: настройки → runtime → CmlLib → системная (17+) → то, что выбрал CmlLib.</summary>
	public static async Task<string?> PickGameJavaAsync(
		LauncherSettings settings,
		string gameDirectory,
		string? cmlLibChoice,
		CancellationToken cancellationToken)
	{
		// Пользовательский путь — без проверки версии (опытным пользователям виднее).
		var userJava = NormalizeJavaPath(settings.JavaPath);
		// Accepted without a version check, unlike ResolveForInstallerAsync.
		if (userJava is not null)
		{
			return userJava;
		}

		var bundled = await FindBundledJavaAsync(gameDirectory, RequiredJava, cancellationToken).ConfigureAwait(false);
		if (bundled is not null)
		{
			return bundled;
		}

		// cmlLibChoice is taken early only if it probes as 17 or newer.
		if (!string.IsNullOrWhiteSpace(cmlLibChoice) && File.Exists(cmlLibChoice))
		{
			var cmlMajor = await GetMajorVersionAsync(cmlLibChoice, cancellationToken).ConfigureAwait(false);
			if (cmlMajor >= RequiredJava)
			{
				return cmlLibChoice;
			}
		}

		var system = FindSystemJava();
		if (system is not null)
		{
			var systemMajor = await GetMajorVersionAsync(system, cancellationToken).ConfigureAwait(false);
			if (systemMajor >= RequiredJava)
			{
				return system;
			}
		}

		// Last resort: cmlLibChoice is returned whatever its version; File.Exists is false for
		// null, so the result is then null.
		return File.Exists(cmlLibChoice) ? cmlLibChoice : null;
	}

	/// <summary>Ищем в папке runtime игры Java не ниже указанной версии.</summary>
	public static async Task<string?> FindBundledJavaAsync(string gameDirectory, int minimumMajor, CancellationToken cancellationToken)
	{
		var runtime = Path.Combine(gameDirectory, "runtime");
		if (!Directory.Exists(runtime))
		{
			return null;
		}

		IEnumerable<string> candidates;
		try
		{
			// Lower JavaRank first, then shorter paths; e.g. a java.exe under runtime\java17 (rank
			// 0) is tried before one under jre-legacy (rank 8).
			candidates = Directory
				.EnumerateFiles(runtime, "java.exe", SearchOption.AllDirectories)
				.OrderBy(JavaRank)
				.ThenBy(p => p.Length)
				.ToArray();
		}
		catch
		{
			return null;
		}

		// The first candidate meeting the minimum wins, so the ordering decides between several
		// installed runtimes.
		foreach (var candidate in candidates)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (await GetMajorVersionAsync(candidate, cancellationToken).ConfigureAwait(false) >= minimumMajor)
			{
				return candidate;
			}
		}

		return null;
	}

	public static string? FindSystemJava()
	{
		// JAVA_HOME is tried before PATH; neither result is version-checked here.
		var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
		if (!string.IsNullOrWhiteSpace(javaHome))
		{
			var fromHome = NormalizeJavaPath(Path.Combine(javaHome.Trim(), "bin", "java.exe"));
			if (fromHome is not null)
			{
				return fromHome;
			}
		}

		var pathEnv = Environment.GetEnvironmentVariable("PATH");
		if (!string.IsNullOrWhiteSpace(pathEnv))
		{
			// PATH entries are tried in order; an exception on one entry just moves on to the
			// next.
			foreach (var dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					var normalized = NormalizeJavaPath(Path.Combine(dir.Trim(), "java.exe"));
					if (normalized is not null)
					{
						return normalized;
					}
				}
				catch
				{
				}
			}
		}

		return null;
	}

	public static async Task<int> GetMajorVersionAsync(string javaPath, CancellationToken cancellationToken)
	{
		try
		{
			var info = new FileInfo(javaPath);
			if (!info.Exists)
			{
				return 0;
			}

			// Locked because several probes may run concurrently.
			lock (Cache)
			{
				if (Cache.TryGetValue(javaPath, out var cached) && cached.Ticks == info.LastWriteTimeUtc.Ticks)
				{
					return cached.Major;
				}
			}

			var psi = new ProcessStartInfo(javaPath)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetDirectoryName(javaPath) ?? Environment.CurrentDirectory,
			};
			psi.ArgumentList.Add("-version");
			using var process = new Process { StartInfo = psi };
			if (!process.Start())
			{
				return 0;
			}

			// Both streams are read while waiting, so the child cannot stall on a full output
			// pipe.
			var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
			var stderr = process.StandardError.ReadToEndAsync(cancellationToken);

			// An 8-second cap linked to the caller's token; the filter below tells this timeout
			// apart from caller cancellation.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeout.CancelAfter(TimeSpan.FromSeconds(8));
			try
			{
				await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				// On timeout the process tree is killed and 0 returned without caching, so a later
				// call probes again.
				try { process.Kill(entireProcessTree: true); } catch { }
				return 0;
			}

			var output = await stdout.ConfigureAwait(false);
			var error = await stderr.ConfigureAwait(false);
			// Both streams are searched; 'java version "1.8.0_381"' gives 8 via the optional "1."
			// prefix, 'openjdk version "17.0.9"' gives 17.
			var match = Regex.Match(output + error, "version\\s+\"(?:1\\.)?(\\d+)");
			// An unparsable output yields 0, and that 0 is cached like any other result.
			var major = match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : 0;
			lock (Cache)
			{
				Cache[javaPath] = (info.LastWriteTimeUtc.Ticks, major);
			}

			return major;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Log.Warn($"Не удалось определить версию Java: {javaPath}", ex);
			return 0;
		}
	}

	private static async Task<string> DownloadJavaAsync(
		string gameDirectory,
		HttpClient http,
		Action<double?, string> report,
		CancellationToken cancellationToken)
	{
		var runtime = Path.Combine(gameDirectory, "runtime", "java17");
		// Re-checks the runtime folder so an existing Java 17 is returned without downloading.
		var appeared = await FindBundledJavaAsync(gameDirectory, RequiredJava, cancellationToken).ConfigureAwait(false);
		if (appeared is not null)
		{
			return appeared;
		}

		var cacheDir = Path.Combine(gameDirectory, "launcher-data", "cache");
		Directory.CreateDirectory(cacheDir);
		var zip = Path.Combine(cacheDir, "java17.zip");
		// The temporary folder sits beside the target so Directory.Move stays on one volume.
		var temp = runtime + ".tmp";

		try
		{
			const string metaUrl = "https://api.adoptium.net/v3/assets/latest/17/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";
			string? expectedHash = null;
			string downloadUrl;

			// Metadata gives the archive link and, when present, its checksum.
			try
			{
				report(0, "Получаем список сборок Java 17…");
				using var response = await http.GetAsync(metaUrl, cancellationToken).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
				using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
				var package = doc.RootElement[0].GetProperty("binary").GetProperty("package");
				downloadUrl = package.GetProperty("link").GetString() ?? throw new InvalidDataException("Adoptium не вернул ссылку на Java.");
				expectedHash = package.TryGetProperty("checksum", out var hash) ? hash.GetString() : null;
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// The direct link carries no checksum, so the integrity check below is skipped.
				Log.Warn("Не удалось получить метаданные Adoptium, используем прямую ссылку.", ex);
				downloadUrl = "https://api.adoptium.net/v3/binary/latest/17/ga/windows/x64/jre/hotspot/normal/eclipse";
			}

			report(2, "Скачиваем Java 17…");
			using (var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
			{
				response.EnsureSuccessStatusCode();
				var total = response.Content.Headers.ContentLength;
				await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
				await using var target = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
				var buffer = new byte[81920];
				long downloaded = 0;
				// Прогресс сообщаем не чаще раза в 120 мс.
				var lastReport = 0L;
				while (true)
				{
					var read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
					if (read <= 0)
					{
						break;
					}

					await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
					downloaded += read;
					var now = Environment.TickCount64;
					// Throttled by TickCount64; e.g. 50 MB of 200 MB reports 25, and an unknown
					// length reports null with no total in the text.
					if (now - lastReport >= 120)
					{
						lastReport = now;
						var percent = total is > 0 ? Math.Clamp(downloaded * 100.0 / total.Value, 0, 100) : (double?)null;
						report(percent, total is > 0
							? $"Скачиваем Java 17… {FormatBytes(downloaded)} из {FormatBytes(total.Value)}"
							: $"Скачиваем Java 17… {FormatBytes(downloaded)}");
					}
				}
			}

			if (!string.IsNullOrWhiteSpace(expectedHash))
			{
				report(94, "Проверяем целостность Java…");
				await using var source = File.OpenRead(zip);
				// HashDataAsync returns bytes; ToHexString gives uppercase hex, hence the
				// case-insensitive comparison.
				var actual = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken).ConfigureAwait(false));
				if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException("Архив Java повреждён: SHA-256 не совпадает.");
				}
			}

			report(96, "Распаковываем Java 17…");
			// Leftovers from an interrupted earlier attempt are removed before extracting.
			if (Directory.Exists(temp))
			{
				Directory.Delete(temp, true);
			}

			ZipFile.ExtractToDirectory(zip, temp, overwriteFiles: true);
			// The old runtime is deleted only after extraction has succeeded.
			if (Directory.Exists(runtime))
			{
				Directory.Delete(runtime, true);
			}

			Directory.CreateDirectory(Path.GetDirectoryName(runtime)!);
			Directory.Move(temp, runtime);
			// Searched recursively because the archive's top-level folder name is not assumed.
			var java = Directory.EnumerateFiles(runtime, "java.exe", SearchOption.AllDirectories).FirstOrDefault()
				?? throw new FileNotFoundException("Java 17 установлена, но java.exe не найден.");
			report(100, "Java 17 готова.");
			return java;
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Wraps every non-cancellation failure in a user-facing message that points to
			// settings or the connection.
			throw new LauncherException("Не удалось подготовить Java 17. Укажите путь к Java в настройках или проверьте интернет.", ex);
		}
		finally
		{
			// Runs on every outcome; cleanup errors are ignored so they cannot hide the real
			// result.
			try { if (File.Exists(zip)) File.Delete(zip); } catch { }
			try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
		}
	}

	/// <summary>
	/// Sort key for bundled runtimes: lower is preferred, unmatched paths get 5, jre-legacy is last
	/// at 8, and the first matching substring decides.
	/// </summary>
	private static int JavaRank(string path)
	{
		if (path.Contains("java17", StringComparison.OrdinalIgnoreCase)) return 0;
		if (path.Contains("java-runtime-gamma", StringComparison.OrdinalIgnoreCase)) return 1;
		if (path.Contains("java-runtime-beta", StringComparison.OrdinalIgnoreCase)) return 2;
		if (path.Contains("java21", StringComparison.OrdinalIgnoreCase)) return 3;
		if (path.Contains("java-runtime-delta", StringComparison.OrdinalIgnoreCase)) return 4;
		if (path.Contains("jre-legacy", StringComparison.OrdinalIgnoreCase)) return 8;
		return 5;
	}

	/// <summary>
	/// Divides by 1024 up to ГБ and formats with at most one decimal; e.g. 1536 gives "1.5 КБ", and
	/// 5368709120 gives "5 ГБ".
	/// </summary>
	public static string FormatBytes(long bytes)
	{
		string[] suffix = { "Б", "КБ", "МБ", "ГБ" };
		var value = (double)bytes;
		var index = 0;
		while (value >= 1024 && index < suffix.Length - 1) { value /= 1024; index++; }
		return $"{value:0.#} {suffix[index]}";
	}
}
