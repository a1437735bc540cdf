/*
 * Wraps the launcher's HTTP calls to its backend: password login and logout, session checks, the
 * launcher profile, OAuth sign-in and account linking with status polling, external account
 * listing and unlinking, and authorized file downloads. Each call builds its URL through
 * BuildAbsoluteUrl, which also normalizes the server address. CreateRequest adds a bearer token
 * when one is given, and ReadJsonAsync parses the body, raising the raw text as an error when the
 * body is not JSON. Most calls then throw InvalidOperationException with the server's message when
 * the HTTP status or the payload's Success flag shows failure. The HttpClient is disposed only if
 * this instance created it.
 */
using Modpack.Contracts;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Modpack.Launcher.Shared;

public sealed class LauncherBackendClient : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client. Dispose checks it so that an injected
    /// client stays usable by whoever passed it in.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Case-insensitive binding lets camelCase JSON fill PascalCase contract properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public LauncherBackendClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _ownsClient = httpClient is null;
        // This also changes an injected client. A 3-second timeout becomes 10 minutes, and so does
        // an infinite timeout, because it is a negative TimeSpan. The 100-second HttpClient
        // default is left as is.
        if (_httpClient.Timeout < TimeSpan.FromSeconds(5))
        {
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }
    }

    public async Task<AuthResponse> LoginAsync(string serverUrl, LoginRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(BuildAbsoluteUrl(serverUrl, "/auth/login"), request, cancellationToken);
        // The body is read before the status is checked, so a non-empty, non-JSON error page
        // throws here with its raw text as the message.
        var result = await ReadJsonAsync<AuthResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            // Without a server message, the error reads like "Backend returned 500."
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<ApiMessage> LogoutAsync(string serverUrl, string token, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, serverUrl, "/auth/logout", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // An empty non-JSON body gives null, so a local message is built whose Success mirrors the
        // HTTP status. A non-empty non-JSON body has already thrown inside ReadJsonAsync.
        var result = await ReadJsonAsync<ApiMessage>(response, cancellationToken) ?? new ApiMessage
        {
            Success = response.IsSuccessStatusCode,
            Message = response.IsSuccessStatusCode ? "Сессия завершена." : "Не удалось завершить сессию."
        };

        // Only the HTTP status decides here. Unlike the other calls, the payload's Success flag is
        // not checked.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(result.Message);
        }

        return result;
    }

    public async Task<MeResponse?> TryGetMeAsync(string serverUrl, string token, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, serverUrl, "/auth/me", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 401 means the token is no longer valid and returns null instead of throwing. Any other
        // failing status throws HttpRequestException on the next line.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var me = await ReadJsonAsync<MeResponse>(response, cancellationToken);
        // Null also comes back when the payload says Authenticated is false or the body was empty.
        return me is { Authenticated: true } ? me : null;
    }

    public async Task<LauncherProfileResponse> GetLauncherProfileAsync(
        string serverUrl,
        string token,
        LauncherClientState state,
        CancellationToken cancellationToken = default)
    {
        var bootstrapVersion = string.IsNullOrWhiteSpace(state.InstalledBootstrapVersion)
            ? LauncherVersionInfo.GetEntryVersion("1.0.0")
            : state.InstalledBootstrapVersion;
        // Module codes are joined with commas, so "core" and "ui" give "core,ui", which is escaped
        // below to "core%2Cui". No installed modules send an empty value.
        var modules = string.Join(',', state.InstalledModules.Select(x => x.Code));
        var relative = "/launcher/profile?channel=stable" +
                       "&bootstrapVersion=" + Uri.EscapeDataString(bootstrapVersion) +
                       "&coreVersion=" + Uri.EscapeDataString(state.InstalledCoreVersion ?? string.Empty) +
                       "&installedModulesCsv=" + Uri.EscapeDataString(modules);

        using var request = CreateRequest(HttpMethod.Get, serverUrl, relative, token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 401 is mapped to UnauthorizedAccessException before the body is read, so callers can
        // tell an expired session from other failures.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException("Сессия устарела. Войдите снова.");
        }

        var result = await ReadJsonAsync<LauncherProfileResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<OAuthStartResponse> StartLauncherOAuthAsync(
        string serverUrl,
        string provider,
        string flowType,
        CancellationToken cancellationToken = default)
    {
        // No token is sent, since this starts a sign-in. The flow type is escaped, but provider
        // goes into the path as given.
        var path = $"/oauth/{provider}/start?mode={Uri.EscapeDataString(flowType)}&client=launcher";
        using var response = await _httpClient.GetAsync(BuildAbsoluteUrl(serverUrl, path), cancellationToken);
        var result = await ReadJsonAsync<OAuthStartResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<OAuthStartResponse> StartLauncherLinkAsync(
        string serverUrl,
        string token,
        string provider,
        CancellationToken cancellationToken = default)
    {
        // Any provider other than "google", compared without case, goes to the Discord link
        // endpoint.
        var path = provider.Equals("google", StringComparison.OrdinalIgnoreCase)
            ? "/me/external/google/link/start?client=launcher"
            : "/me/external/discord/link/start?client=launcher";
        using var request = CreateRequest(HttpMethod.Post, serverUrl, path, token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ReadJsonAsync<OAuthStartResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<LauncherOAuthStatusResponse> GetLauncherOAuthStatusAsync(
        string serverUrl,
        string flowId,
        string pollToken,
        CancellationToken cancellationToken = default)
    {
        // This is the polling call. Flow id and poll token are escaped because they travel in the
        // query string.
        var path = "/oauth/launcher/status?flowId=" + Uri.EscapeDataString(flowId) + "&pollToken=" + Uri.EscapeDataString(pollToken);
        using var response = await _httpClient.GetAsync(BuildAbsoluteUrl(serverUrl, path), cancellationToken);
        var result = await ReadJsonAsync<LauncherOAuthStatusResponse>(response, cancellationToken);
        if (result is null)
        {
            throw new InvalidOperationException("Backend вернул пустой OAuth status.");
        }

        // A failing status is tolerated while Status is "Pending", so polling can go on. Any other
        // failing status throws with the payload's message. A success status returns the payload
        // as is, without a Success check.
        if (!response.IsSuccessStatusCode && !string.Equals(result.Status, "Pending", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(result.Message);
        }

        return result;
    }

    public async Task<LauncherOAuthExchangeResponse> ExchangeLauncherOAuthAsync(
        string serverUrl,
        string flowId,
        string pollToken,
        CancellationToken cancellationToken = default)
    {
        var payload = new LauncherOAuthExchangeRequest { FlowId = flowId, PollToken = pollToken };
        // No bearer token is sent: the flow id and poll token in the JSON body identify the
        // completed OAuth flow.
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildAbsoluteUrl(serverUrl, "/oauth/launcher/exchange"))
        {
            Content = JsonContent.Create(payload)
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ReadJsonAsync<LauncherOAuthExchangeResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<ExternalAccountsResponse> GetExternalAccountsAsync(string serverUrl, string token, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, serverUrl, "/me/external", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ReadJsonAsync<ExternalAccountsResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task<ApiMessage> UnlinkExternalAsync(string serverUrl, string token, string provider, CancellationToken cancellationToken = default)
    {
        // The provider is appended to the path without escaping.
        using var request = CreateRequest(HttpMethod.Delete, serverUrl, "/me/external/" + provider, token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ReadJsonAsync<ApiMessage>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
        {
            throw new InvalidOperationException(result?.Message ?? $"Backend returned {(int)response.StatusCode}.");
        }

        return result;
    }

    public async Task DownloadAuthorizedFileAsync(
        string serverUrl,
        string downloadUrl,
        string token,
        string destinationPath,
        IProgress<(long ReadBytes, long? TotalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // destinationPath needs a directory part. A bare file name gives an empty directory
        // string, which Directory.CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // downloadUrl can be an absolute link, used as is, or a path relative to the server.
        var absoluteUrl = BuildAbsoluteUrl(serverUrl, downloadUrl);

        using var request = new HttpRequestMessage(HttpMethod.Get, absoluteUrl);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk instead of first being buffered whole in memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // This is null when the server sends no length, for example with chunked transfer.
        // Progress then reports a null total.
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create truncates any existing file at the destination.
        await using var output = File.Create(destinationPath);

        // The buffer is 80 KiB, 81,920 bytes.
        var buffer = new byte[1024 * 80];
        long readTotal = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            readTotal += read;
            // Progress is reported after every chunk with a running total. After two full reads it
            // reports (163840, total).
            progress?.Report((readTotal, total));
        }
    }

    public static string NormalizeServerUrl(string? serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return LauncherClientState.ProductionServerUrl;
        }

        var normalized = serverUrl.Trim().TrimEnd('/');
        return IsLegacyLocalDefault(normalized) ? LauncherClientState.ProductionServerUrl : normalized;
    }

    public static string BuildAbsoluteUrl(string serverUrl, string urlOrPath)
    {
        // Absolute URLs, such as download links returned by the server, are used as is and ignore
        // serverUrl. A path such as "/auth/login" parses as an absolute file URI outside Windows,
        // so a path that starts with a slash is never taken as one.
        if (!urlOrPath.StartsWith('/') && Uri.TryCreate(urlOrPath, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        return NormalizeServerUrl(serverUrl) + (urlOrPath.StartsWith('/') ? urlOrPath : "/" + urlOrPath);
    }

    private static bool IsLegacyLocalDefault(string serverUrl)
    {
        return string.Equals(serverUrl, "http://localhost:5055", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(serverUrl, "https://localhost:5055", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(serverUrl, "http://127.0.0.1:5055", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(serverUrl, "https://127.0.0.1:5055", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or blank token leaves the Authorization header off, so anonymous endpoints can use
    /// the same helper. The caller disposes the message.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string serverUrl, string path, string? token = null)
    {
        var request = new HttpRequestMessage(method, BuildAbsoluteUrl(serverUrl, path));
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// The media type is matched by substring, so "application/problem+json" counts as JSON. A
    /// missing content type counts as non-JSON. A JSON body of null yields null, and malformed JSON
    /// throws JsonException.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        if (!contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                throw new InvalidOperationException(raw);
            }

            return default;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, cancellationToken);
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }
}
