/*
 * Sends every server call through one private SendAsync. It builds the address from the base URI,
 * attaches the device key and the caller's headers, and serializes the body with the
 * source-generated context. It then turns the outcome into either a decoded value or an
 * ApiException. Connectivity is told about each exchange in a set order: a failure without a
 * response, or else an answer, followed by a failure for 5xx and success for anything lower. An
 * Unauthorized event lets listeners react to a rejected device key before the exception reaches
 * the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Networking;

/// <summary>
/// HTTP к серверу кассы: адрес из <see cref="AppSettings.BaseUri"/>, ключ устройства из
/// <see cref="AuthStore.DeviceKey"/>, JSON через <see cref="AppJsonContext"/>. Каждый сбой
/// становится <see cref="ApiException"/>, а исход запроса сообщается <see cref="Connectivity"/>.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Covers the whole exchange, body included. When it passes, HttpClient throws an
    /// OperationCanceledException while the caller's token is not cancelled, and SendAsync treats
    /// that as Timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private const string IdempotencyHeader = "Idempotency-Key";

    private readonly AppSettings _settings;
    private readonly AuthStore _auth;
    private readonly Connectivity _net;
    private readonly HttpClient _http;

    public ApiClient(AppSettings settings, AuthStore auth, Connectivity net, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _auth = auth;
        _net = net;
        // A caller-supplied handler replaces the default one completely, together with its
        // 10-second connect limit and its 5-minute connection lifetime.
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        }) { Timeout = RequestTimeout };
        // ToString(3) keeps major.minor.build, for example 1.4.2. Without a version the agent is
        // EldeVex/0.0.0.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EldeVex/" + version);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>Сервер отверг ключ устройства (401 на запрос с ключом).</summary>
    public event EventHandler? Unauthorized;

    public Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, path, null, true, null, cancellationToken);

    public Task<T?> PostAsync<T>(string path, object? body, bool authenticated = true,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, path, body, authenticated, headers, cancellationToken);

    public Task<T?> PatchAsync<T>(string path, object? body, IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Patch, path, body, true, headers, cancellationToken);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // Thrown before any request and without a Connectivity report. Its Offline kind still
        // makes IsOutage true.
        if (_settings.BaseUri is not { } baseUri)
            throw ApiException.Offline("Адрес сервера не задан — укажите его в настройках");
        using var request = new HttpRequestMessage(method, Combine(baseUri, path));
        // An authenticated call with an empty key goes out with no Authorization header, yet a 401
        // for it still raises Unauthorized.
        if (authenticated && _auth.DeviceKey is { Length: > 0 } key)
            request.Headers.Authorization = new AuthenticationHeaderValue("Api-Key", key);
        if (headers is not null)
            foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        if (body is not null)
        {
            // Uses the body's runtime type, which must be registered in AppJsonContext.
            var json = JsonSerializer.Serialize(body, body.GetType(), AppJsonContext.Default);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or TimeoutException)
        {
            // An HttpRequestException means the connection failed; any remaining cancellation here
            // is the 30-second RequestTimeout.
            var failure = ex is HttpRequestException ? ApiFailure.Offline : ApiFailure.Timeout;
            var reason = failure == ApiFailure.Timeout ? "сервер не отвечает" : "нет соединения с сервером";
            AppLog.Debug("api", $"{method} {path} ✕ {reason}: {ex.Message}");
            _net.ReportFailure(reason);
            throw new ApiException(failure, "Нет связи с сервером: " + reason, inner: ex);
        }

        using (response)
        {
            // Any response proves the server is reachable, even a 5xx that is reported as a
            // failure right after.
            _net.ReportApiAnswer();
            var status = (int)response.StatusCode;
            // The body is already buffered by ResponseContentRead, so no token is needed to read
            // it.
            var text = await response.Content.ReadAsStringAsync(CancellationToken.None);
            AppLog.Debug("api", $"{method} {path} → {status}");
            if (status >= 500)
            {
                _net.ReportFailure($"сервер отвечает {status}");
                throw Failure(ApiFailure.Server, status, text, $"Сервер временно недоступен (код {status})");
            }
            _net.ReportSuccess();
            // A 401 on an unauthenticated call, such as pairing, is not a key problem and falls
            // through to Rejected.
            if (status == 401 && authenticated)
            {
                Unauthorized?.Invoke(this, EventArgs.Empty);
                throw Failure(ApiFailure.Unauthorized, status, text, "Устройство не авторизовано — привяжите кассу заново");
            }
            if (!response.IsSuccessStatusCode)
                throw Failure(ApiFailure.Rejected, status, text, $"Сервер отклонил запрос (код {status})");
            // The server echoing the key back shows that it keeps orders under the client's key.
            if (headers?.TryGetValue(IdempotencyHeader, out var sent) == true
                && response.Headers.TryGetValues(IdempotencyHeader, out var echoed) && echoed.Contains(sent))
                _net.ReportOrderOwnerKey();
            return Decode<T>(text);
        }
    }

    private static T? Decode<T>(string text)
    {
        // An empty or blank body, for example after a 204, gives default, which is null for
        // reference types.
        if (string.IsNullOrWhiteSpace(text)) return default;
        try
        {
            // A type missing from the context raises InvalidOperationException, which is not
            // wrapped in ApiException.
            var info = (JsonTypeInfo<T>)(AppJsonContext.Default.GetTypeInfo(typeof(T))
                ?? throw new InvalidOperationException(typeof(T).Name + " нет в AppJsonContext"));
            return JsonSerializer.Deserialize(text, info);
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiFailure.Decoding, "Ответ сервера не разобран: " + ex.Message, inner: ex);
        }
    }

    /// <summary>The server's own words when the body is a <see cref="BackendErrorDto"/>; otherwise the fallback.</summary>
    private static ApiException Failure(ApiFailure kind, int status, string body, string fallback)
    {
        // A body that is not a BackendErrorDto is ignored, and the fallback text is used.
        BackendErrorDto? error = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(body))
                error = JsonSerializer.Deserialize(body, AppJsonContext.Default.BackendErrorDto);
        }
        catch (JsonException) { }
        // Message wins over Detail. With Message "  " and Detail " Нет ", the message is "Нет".
        var message = FirstText(error?.Message, error?.Detail) ?? fallback;
        return new ApiException(kind, message, status, FirstText(error?.Code), details: error?.Details);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstText(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>Keeps a path prefix of the base address: "https://h/x" + "/api/a" gives "https://h/x/api/a".</summary>
    private static Uri Combine(Uri baseUri, string path)
        => new(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + path.TrimStart('/'));
}
