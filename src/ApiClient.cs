/*
 * Talks to the launcher's API server: login, the signed manifest, file downloads and the game
 * session. Every request carries the launcher's user-agent and, after login, the access token. A
 * non-success answer becomes an ApiException whose message can be shown to the user; a failed
 * connection stays an HttpRequestException.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RPLauncher;

public sealed class ApiException(string message, Exception? innerException = null) : Exception(message, innerException);

public sealed record GameSession(string GameToken, string Host, int Port);

public sealed class ApiClient(HttpClient http)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record LoginResponse(string AccessToken);

    public async Task<string> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        var response = await SendJsonAsync<LoginResponse>(HttpMethod.Post, "login", null, new { username, password }, cancellationToken)
            .ConfigureAwait(false);
        return response.AccessToken;
    }

    public Task<ManifestEnvelope> GetManifestAsync(string accessToken, CancellationToken cancellationToken)
        => SendJsonAsync<ManifestEnvelope>(HttpMethod.Get, "manifest", accessToken, null, cancellationToken);

    public Task<GameSession> CreateGameSessionAsync(string accessToken, CancellationToken cancellationToken)
        => SendJsonAsync<GameSession>(HttpMethod.Post, "session", accessToken, null, cancellationToken);

    /// <summary>Streams the file to <paramref name="destinationPath"/>, reporting bytes so far and the Content-Length.</summary>
    public async Task DownloadFileAsync(
        string accessToken,
        string relativePath,
        string destinationPath,
        Action<long, long?> progress,
        CancellationToken cancellationToken)
    {
        var escaped = string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString));
        using var response = await SendAsync(HttpMethod.Get, "files/" + escaped, accessToken, null, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920];
        long downloaded = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            downloaded += read;
            progress(downloaded, total);
        }
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, string? accessToken, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, accessToken, body, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
                   ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new ApiException("Сервер вернул непонятный ответ. Попробуйте позже.", exception);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        string? accessToken,
        object? body,
        HttpCompletionOption completion,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, $"{LauncherConfig.ApiBaseUrl}/api/{path}");
        request.Headers.UserAgent.ParseAdd(AppInfo.UserAgent);
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);

        var response = await http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;

        response.Dispose();
        throw new ApiException(response.StatusCode switch
        {
            HttpStatusCode.Unauthorized when accessToken is null => "Неверный логин или пароль.",
            HttpStatusCode.Unauthorized => "Сессия истекла. Войдите снова.",
            HttpStatusCode.NotFound => "Файл не найден на сервере. Попробуйте позже.",
            _ => $"Сервер ответил ошибкой {(int)response.StatusCode}. Попробуйте позже."
        });
    }
}
