/*
 * End-to-end launch tests run against the StandInServer class fixture, which all tests in the
 * class share. They also include a relay check for GameProxy. A plain HttpClient is expected to
 * reach that fixture at the API address with the credentials player/secret.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace RPLauncher.Tests;

public class LaunchTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// Records stage names synchronously in report order, without the context hop Progress&lt;T&gt;
    /// would add.
    /// </summary>
    private sealed class Recorder : IProgress<LaunchProgress>
    {
        public List<string> Stages { get; } = [];
        public void Report(LaunchProgress value) => Stages.Add(value.Stage);
    }

    [Fact]
    public async Task Run_SyncsInstallsAndStartsGame_WithSessionOnlyWhileItRuns()
    {
        var gameDirectory = TestSupport.NewDirectory();
        // A Java path in settings means the Java stage is never reported. Distinct keeps
        // first-seen order, so the assertion also checks the stage order.
        var settings = new LauncherSettings { Username = "player", GameDirectory = gameDirectory, JavaPath = TestSupport.FakeJava(TestSupport.NewDirectory()) };
        var progress = new Recorder();
        var started = false;

        await GameLauncher.RunAsync(settings, "secret", new HttpClient(), progress, () => started = true, default);

        Assert.True(started);
        Assert.Equal(["Вход", "Обновление сборки", "Установка Forge", "Запуск игры"], progress.Stages.Distinct());
        var seen = File.ReadAllText(Path.Combine(gameDirectory, "session-seen.properties"));
        // A 64-character hex token matches 32 random bytes. The live client session file must be
        // gone once the game has exited.
        Assert.Matches(new Regex(@"server_address=127\.0\.0\.1:\d+\s+game_token=[0-9a-f]{64}"), seen);
        Assert.False(File.Exists(Path.Combine(gameDirectory, "config", "ixdenia-client.properties")));
        Assert.True(File.Exists(Path.Combine(gameDirectory, "mods", "ixdenia-core.jar")));
        Assert.True(File.Exists(Path.Combine(gameDirectory, "mods", "ixdenia-menu.jar")));
    }

    [Fact]
    public async Task Run_WithoutAnyJava_StopsBeforeTheSession()
    {
        var gameDirectory = TestSupport.NewDirectory();
        var settings = new LauncherSettings { Username = "player", GameDirectory = gameDirectory };
        // The stand-in server answers; Java's download address does not.
        var loopback = new HttpMessageInvoker(new SocketsHttpHandler());
        var http = new HttpClient(new Handler(request => request.RequestUri!.IsLoopback
            ? loopback.Send(request, default)
            : new HttpResponseMessage(HttpStatusCode.NotFound)));

        // The failure must come before Forge is installed and before any session is opened: no
        // versions folder and no session file.
        await Assert.ThrowsAsync<LauncherException>(() => GameLauncher.RunAsync(settings, "secret", http, new Recorder(), () => { }, default));

        Assert.False(File.Exists(Path.Combine(gameDirectory, "config", "ixdenia-client.properties")));
        Assert.False(Directory.Exists(Path.Combine(gameDirectory, "versions")));
    }

    [Fact]
    public async Task Proxy_RelaysBytesToTheGameServer()
    {
        var api = new ApiClient(new HttpClient());
        var session = await api.CreateGameSessionAsync(await api.LoginAsync("player", "secret", default), default);
        using var proxy = GameProxy.Start(session.Host, session.Port);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var stream = client.GetStream();

        // The game server echoes bytes, so the 4 bytes sent through the proxy must come back
        // unchanged.
        await stream.WriteAsync("ping"u8.ToArray());
        var answer = new byte[4];
        await stream.ReadExactlyAsync(answer);

        Assert.Equal("ping"u8.ToArray(), answer);
    }
}
