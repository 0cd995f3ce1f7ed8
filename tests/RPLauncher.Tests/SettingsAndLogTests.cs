using System.Text.Json;
using Xunit;

namespace RPLauncher.Tests;

public class SettingsAndLogTests
{
    [Fact]
    public void Load_TakesNewestCopy_NormalizesIt_AndRemovesOldCopiesAfterSaving()
    {
        File.Delete(LauncherSettings.FilePath);
        var current = new LauncherSettings { Username = "Older" };
        current.Save();
        File.SetLastWriteTimeUtc(LauncherSettings.FilePath, DateTime.UtcNow.AddDays(-1));
        Directory.CreateDirectory(Path.GetDirectoryName(LauncherSettings.OldAppDataFilePath)!);
        File.WriteAllText(LauncherSettings.OldAppDataFilePath, JsonSerializer.Serialize(new { username = " Newer ", memoryMb = 1024 }));

        var loaded = LauncherSettings.Load();

        Assert.Equal(("Newer", 2048), (loaded.Username, loaded.MemoryMb));
        Assert.False(File.Exists(LauncherSettings.OldAppDataFilePath));
        Assert.Contains("\"Newer\"", File.ReadAllText(LauncherSettings.FilePath));
    }

    [Fact]
    public void Load_WhenLocalFolderIsNotWritable_KeepsTheLegacyCopyItSavedTo()
    {
        File.Delete(LauncherSettings.FilePath);
        Directory.CreateDirectory(LauncherSettings.FilePath);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherSettings.LegacyFilePath)!);
            File.WriteAllText(LauncherSettings.LegacyFilePath, JsonSerializer.Serialize(new { username = "Kept" }));

            LauncherSettings.Load();

            Assert.Contains("\"Kept\"", File.ReadAllText(LauncherSettings.LegacyFilePath));
        }
        finally
        {
            Directory.Delete(LauncherSettings.FilePath);
            File.Delete(LauncherSettings.LegacyFilePath);
        }
    }

    [Fact]
    public void Load_WithoutAnyCopy_SavesDefaults()
    {
        File.Delete(LauncherSettings.FilePath);

        var loaded = LauncherSettings.Load();

        Assert.Equal(("Player", 4096), (loaded.Username, loaded.MemoryMb));
        Assert.True(File.Exists(LauncherSettings.FilePath));
    }

    [Fact]
    public void Normalize_FillsBlanks_ClampsMemory_AndTrimsPaths()
    {
        var blank = new LauncherSettings { Username = " ", MemoryMb = 0, GameDirectory = " ", JavaPath = null! }.Normalize();
        Assert.Equal(("Player", 4096, LauncherSettings.DefaultGameDirectory, ""), (blank.Username, blank.MemoryMb, blank.GameDirectory, blank.JavaPath));

        var large = new LauncherSettings { MemoryMb = 32000, GameDirectory = @"D:\Games\" }.Normalize();
        Assert.Equal((16384, @"D:\Games"), (large.MemoryMb, large.GameDirectory));
    }

    [Fact]
    public void ApiBaseUrl_TakesEnvironmentOverride_WithoutTrailingSlash()
    {
        var previous = Environment.GetEnvironmentVariable("IXDENIA_API_URL");
        try
        {
            Environment.SetEnvironmentVariable("IXDENIA_API_URL", " http://127.0.0.1:9356/ ");
            Assert.Equal("http://127.0.0.1:9356", LauncherConfig.ApiBaseUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXDENIA_API_URL", previous);
        }
    }

    [Fact]
    public void Log_RedactsAddressAndVersions_AndNewSessionClearsIt()
    {
        Log.StartNewSession();
        Log.Error($"{LauncherConfig.ApiBaseUrl}/api failed", new Exception($"host {new Uri(LauncherConfig.ApiBaseUrl).Host}"));
        Log.Info($"{LauncherConfig.LoaderVersion} on {LauncherConfig.MinecraftVersion}");

        var text = File.ReadAllText(Log.FilePath);
        Assert.Contains("[ERROR] [скрыто]/api failed", text);
        Assert.Contains("host [скрыто]", text);
        Assert.Contains("[INFO] [скрыто] on [скрыто]", text);

        Log.StartNewSession();
        Assert.False(File.Exists(Log.FilePath));
    }

    [Fact]
    public void Log_RollsOverPastTwoMebibytes()
    {
        Log.StartNewSession();
        File.WriteAllText(Log.FilePath, new string('x', 2_097_153));

        Log.Info("after");

        Assert.Equal(2_097_153, new FileInfo(Log.FilePath + ".old").Length);
        Assert.EndsWith("after" + Environment.NewLine, File.ReadAllText(Log.FilePath));
        Assert.True(new FileInfo(Log.FilePath).Length < 100);
    }
}
