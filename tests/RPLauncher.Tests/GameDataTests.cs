/*
 * Tests of the manifest signature check, the mods integrity guard, the client session file and how
 * ApiClient handles a rejected login. Each test works in its own folder from
 * TestSupport.NewDirectory. The login test swaps the network for a Handler delegate, so no server
 * is contacted.
 */
using System.Net;
using System.Text;
using Xunit;

namespace RPLauncher.Tests;

public class GameDataTests
{
    [Fact]
    public void ManifestVerifier_AcceptsStandInSignature_AndRejectsChangedPayload()
    {
        // A minimal payload with an empty file list. Adding one empty entry in the next check must
        // make the same signature fail.
        var payload = Encoding.UTF8.GetBytes("{\"files\":[]}");
        var signature = TestSupport.Sign(payload);

        Assert.True(ManifestVerifier.Verify(payload, signature));
        Assert.False(ManifestVerifier.Verify(Encoding.UTF8.GetBytes("{\"files\":[{}]}"), signature));
    }

    [Fact]
    public void IntegrityGuard_RemovesStrayMods_AndRestoresChangedMenu()
    {
        var gameDirectory = TestSupport.NewDirectory();
        var mods = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(Path.Combine(mods, "nested"));
        File.WriteAllText(Path.Combine(mods, "server.jar"), "kept");
        File.WriteAllText(Path.Combine(mods, "nested", "cheat.jar"), "stray");
        File.WriteAllText(Path.Combine(mods, "ixdenia-menu.jar"), "changed");
        // Only server.jar is listed. Its hash is 64 'a' characters, not the file's real hash, and
        // the test still expects the file to stay.
        var manifest = new FileManifest([new ManifestFile("mods/server.jar", 4, new string('a', 64))]);

        GameIntegrityGuard.Enforce(gameDirectory, manifest);

        Assert.True(File.Exists(Path.Combine(mods, "server.jar")));
        // A jar in a subfolder that the manifest doesn't list is expected to be deleted.
        Assert.False(File.Exists(Path.Combine(mods, "nested", "cheat.jar")));
        // The expected menu bytes are the resource embedded in the launcher assembly. The changed
        // copy on disk must be overwritten with exactly those bytes.
        using var embedded = typeof(GameDataSync).Assembly.GetManifestResourceStream("RPLauncher.Resources.ixdenia-menu.jar")!;
        using var copy = new MemoryStream();
        embedded.CopyTo(copy);
        Assert.Equal(copy.ToArray(), File.ReadAllBytes(Path.Combine(mods, "ixdenia-menu.jar")));
    }

    [Fact]
    public void ClientSession_PointsAtProxy_AndIsRemoved()
    {
        var gameDirectory = TestSupport.NewDirectory();
        var file = Path.Combine(gameDirectory, "config", "ixdenia-client.properties");

        GameDataSync.WriteClientSession(gameDirectory, 40123, "token-1");
        var text = File.ReadAllText(file);
        Assert.Contains("server_address=127.0.0.1:40123", text);
        Assert.Contains("game_token=token-1", text);
        Assert.Contains($"site_url={LauncherConfig.ClientSiteUrl}", text);

        GameDataSync.RemoveClientSession(gameDirectory);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ApiClient_TurnsRejectedLoginIntoApiException()
    {
        string? userAgent = null;
        // The handler records the User-Agent header and answers 401 to every request.
        var api = new ApiClient(new HttpClient(new Handler(request =>
        {
            userAgent = request.Headers.UserAgent.ToString();
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        })));

        // LoginAsync sends no token, so the 401 maps to the wrong-credentials message rather than
        // the expired-session one.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("player", "wrong", default));

        Assert.Equal("Неверный логин или пароль.", error.Message);
        Assert.Equal(AppInfo.UserAgent, userAgent);
    }
}
