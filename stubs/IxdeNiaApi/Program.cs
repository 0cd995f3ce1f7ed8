/*
 * Stand-in for the launcher's API server and for the game server, which are not part of this
 * repository. It serves the launcher's API contract for real: logins are checked against the users
 * in appsettings.json, access tokens are random and kept in memory, the manifest is computed from
 * the files under content/ at each request and signed with ixdenia-private.pem, those files are
 * served, and each game session points at a TCP echo listener that stands in for the game server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

IxdeNiaApiServer.Build(args).Run();

public static class IxdeNiaApiServer
{
    private sealed record LoginRequest(string? Username, string? Password);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var contentRoot = Path.Combine(AppContext.BaseDirectory, "content");
        var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ixdenia-private.pem")));
        var tokens = new ConcurrentDictionary<string, string>();

        var gameServer = new TcpListener(IPAddress.Loopback, app.Configuration.GetValue("GameServerPort", 25565));
        gameServer.Start();
        app.Lifetime.ApplicationStopping.Register(gameServer.Stop);
        _ = EchoAsync(gameServer);

        bool Authorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header["Bearer ".Length..]);
        }

        app.MapPost("/api/login", (LoginRequest login) =>
        {
            if (string.IsNullOrEmpty(login.Username) || string.IsNullOrEmpty(login.Password)
                || app.Configuration[$"Users:{login.Username}"] != login.Password)
                return Results.Unauthorized();
            var token = NewToken();
            tokens[token] = login.Username;
            return Results.Ok(new { accessToken = token });
        });

        app.MapGet("/api/manifest", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var files = Directory.EnumerateFiles(contentRoot, "*", SearchOption.AllDirectories).Order().Select(path => new
            {
                path = Path.GetRelativePath(contentRoot, path).Replace('\\', '/'),
                size = new FileInfo(path).Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))
            });
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { files });
            var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Ok(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        });

        app.MapGet("/api/files/{**path}", (string path, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var file = Path.GetFullPath(Path.Combine(contentRoot, path));
            return file.StartsWith(contentRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
                ? Results.File(file)
                : Results.NotFound();
        });

        app.MapPost("/api/session", (HttpRequest request) => Authorized(request)
            ? Results.Ok(new { gameToken = NewToken(), host = "127.0.0.1", port = ((IPEndPoint)gameServer.LocalEndpoint).Port })
            : Results.Unauthorized());

        return app;
    }

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>The stand-in game server: sends back every byte it receives until it is stopped.</summary>
    private static async Task EchoAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        try { await stream.CopyToAsync(stream); } catch (IOException) { }
                    }
                });
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            // The listener was stopped with the server.
        }
    }
}
