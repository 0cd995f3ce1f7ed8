/*
 * Stand-in for the CmlLib.Core and CmlLib.Core.Installer.Forge packages, which no registry here
 * serves. Installing and running the game is the host's work and is not rebuilt: the installer
 * only records the version it was asked for, and the game process it builds is `java -version`
 * with the memory limit and the player's name, so the launcher's pipeline runs through it.
 * Only the members the launcher calls are here.
 */
using System.Diagnostics;
using System.Text.Json;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public class MinecraftPath(string basePath)
    {
        public string BasePath { get; } = basePath;

        internal string VersionFile(string versionName) => Path.Combine(BasePath, "versions", versionName, versionName + ".json");
    }

    public class MinecraftLauncher(MinecraftPath path)
    {
        public MinecraftPath MinecraftPath { get; } = path;

        /// <summary>Builds an unstarted game process for an installed version.</summary>
        public Task<Process> InstallAndBuildProcessAsync(string versionName, MLaunchOption option, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(MinecraftPath.VersionFile(versionName)))
                throw new KeyNotFoundException($"Version '{versionName}' is not installed.");

            var start = new ProcessStartInfo("java") { WorkingDirectory = MinecraftPath.BasePath, UseShellExecute = false };
            start.ArgumentList.Add($"-Xmx{option.MaximumRamMb}M");
            start.ArgumentList.Add($"-Dminecraft.username={option.Session?.Username}");
            start.ArgumentList.Add("-version");
            return Task.FromResult(new Process { StartInfo = start });
        }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; init; }

        public static MSession CreateOfflineSession(string username) => new() { Username = username };
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
    }
}

namespace CmlLib.Core.Installer.Forge
{
    public class ForgeInstallOptions
    {
        public string? JavaPath { get; set; }
    }

    public class ForgeInstaller(MinecraftLauncher launcher)
    {
        /// <summary>Records the loader version under versions/ and returns its name.</summary>
        public async Task<string> Install(string mcVersion, string forgeVersion, ForgeInstallOptions options)
        {
            if (!File.Exists(options.JavaPath))
                throw new FileNotFoundException("Java for the installer was not found.", options.JavaPath);

            var name = $"{mcVersion}-forge-{forgeVersion}";
            var file = launcher.MinecraftPath.VersionFile(name);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new { id = name, inheritsFrom = mcVersion }));
            return name;
        }
    }
}
