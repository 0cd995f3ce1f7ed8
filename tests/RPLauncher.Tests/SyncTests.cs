using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace RPLauncher.Tests;

/// <summary>Starts the stand-in API server on a free loopback port and points the launcher at it.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private readonly string? previousUrl = Environment.GetEnvironmentVariable("IXDENIA_API_URL");
    private readonly WebApplication app = IxdeNiaApiServer.Build(
        ["--urls", "http://127.0.0.1:0", "--GameServerPort", "0", "--Logging:LogLevel:Default", "Warning"]);

    public static string Content(string relative) => Path.Combine(AppContext.BaseDirectory, "content", relative);

    public async Task InitializeAsync()
    {
        await app.StartAsync();
        Environment.SetEnvironmentVariable("IXDENIA_API_URL", app.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("IXDENIA_API_URL", previousUrl);
        await app.DisposeAsync();
    }
}

public class SyncTests : IClassFixture<StandInServer>
{
    private static readonly Action<double?, string> Ignore = (_, _) => { };

    [Fact]
    public async Task Sync_DownloadsMissing_KeepsMatching_RemovesStrays_AndInstallsMenu()
    {
        var gameDirectory = TestSupport.NewDirectory();
        var kept = Path.Combine(gameDirectory, "config", "ixdenia-common.toml");
        Directory.CreateDirectory(Path.Combine(gameDirectory, "mods", "old"));
        Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
        File.Copy(StandInServer.Content("config/ixdenia-common.toml"), kept);
        File.SetLastWriteTimeUtc(kept, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.WriteAllText(Path.Combine(gameDirectory, "mods", "old", "stray.jar"), "stray");
        File.WriteAllText(Path.Combine(gameDirectory, "servers.dat"), "list");
        var api = new ApiClient(new HttpClient());

        var token = await api.LoginAsync("player", "secret", default);
        var manifest = await GameDataSync.SyncAsync(new LauncherSettings { GameDirectory = gameDirectory }, api, token, Ignore, default);

        Assert.Equal(3, manifest.Files.Count);
        Assert.Equal(File.ReadAllBytes(StandInServer.Content("mods/ixdenia-core.jar")), File.ReadAllBytes(Path.Combine(gameDirectory, "mods", "ixdenia-core.jar")));
        Assert.Equal(2000, File.GetLastWriteTimeUtc(kept).Year);
        Assert.False(Directory.Exists(Path.Combine(gameDirectory, "mods", "old")));
        Assert.True(File.Exists(Path.Combine(gameDirectory, "mods", "ixdenia-menu.jar")));
        Assert.False(File.Exists(Path.Combine(gameDirectory, "servers.dat")));
    }

    [Fact]
    public async Task Login_WithWrongPassword_GivesApiException()
    {
        await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new HttpClient()).LoginAsync("player", "wrong", default));
    }

    [Theory]
    [InlineData("saves/world.dat")]
    [InlineData("mods/../options.txt")]
    public async Task Sync_RefusesPathOutsideManagedRoots_BeforeDownloading(string path)
    {
        var payload = Encoding.UTF8.GetBytes($"{{\"files\":[{{\"path\":\"{path}\",\"size\":1,\"sha256\":\"{new string('a', 64)}\"}}]}}");
        var (api, downloads) = ServerSending(payload, TestSupport.Sign(payload));

        var error = await Assert.ThrowsAsync<LauncherException>(() => Sync(api));

        Assert.Contains("недопустимый путь", error.Message);
        Assert.Empty(downloads);
    }

    [Fact]
    public async Task Sync_StopsWhenSignatureDoesNotMatch()
    {
        var signed = Encoding.UTF8.GetBytes("{\"files\":[]}");
        var (api, downloads) = ServerSending(Encoding.UTF8.GetBytes("{\"files\":[ ]}"), TestSupport.Sign(signed));

        var error = await Assert.ThrowsAsync<LauncherException>(() => Sync(api));

        Assert.Contains("Подпись сборки", error.Message);
        Assert.Empty(downloads);
    }

    private static Task<FileManifest> Sync(ApiClient api)
        => GameDataSync.SyncAsync(new LauncherSettings { GameDirectory = TestSupport.NewDirectory() }, api, "token", Ignore, default);

    /// <summary>An API that answers the manifest with the given payload and signature and records file requests.</summary>
    private static (ApiClient Api, List<string> Downloads) ServerSending(byte[] payload, string signature)
    {
        var downloads = new List<string>();
        var api = new ApiClient(new HttpClient(new Handler(request =>
        {
            if (request.RequestUri!.AbsolutePath != "/api/manifest")
            {
                downloads.Add(request.RequestUri.AbsolutePath);
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            var envelope = $"{{\"payload\":\"{Convert.ToBase64String(payload)}\",\"signature\":\"{signature}\"}}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope, Encoding.UTF8, "application/json") };
        })));
        return (api, downloads);
    }
}
