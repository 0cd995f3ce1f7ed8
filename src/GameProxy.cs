/*
 * A local relay for the game connection: listens on a free loopback port and relays each accepted
 * connection both ways to the game server the API handed out. Dispose stops listening and closes
 * the open connections.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RPLauncher;

public sealed class GameProxy : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stopping = new();
    private readonly string host;
    private readonly int port;

    private GameProxy(string host, int port)
    {
        this.host = host;
        this.port = port;
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static GameProxy Start(string host, int port)
    {
        var proxy = new GameProxy(host, port);
        proxy.listener.Start();
        _ = proxy.AcceptAsync();
        return proxy;
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stopping.Token).ConfigureAwait(false);
                _ = RelayAsync(client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // The proxy was stopped.
        }
    }

    private async Task RelayAsync(TcpClient client)
    {
        using (client)
        using (var server = new TcpClient())
        {
            try
            {
                await server.ConnectAsync(host, port, stopping.Token).ConfigureAwait(false);
                var game = client.GetStream();
                var remote = server.GetStream();
                // Either side closing ends the relay, and both connections are closed with it.
                await Task.WhenAny(game.CopyToAsync(remote, stopping.Token), remote.CopyToAsync(game, stopping.Token)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
            {
                if (!stopping.IsCancellationRequested)
                    Log.Warn("Соединение с игровым сервером прервано.", ex);
            }
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }
}
