/*
 * Answers every HTTP request with the replaceable Answer function and logs each one's method,
 * path, Idempotency-Key and body. The constructor wires AppSettings, AuthStore, Connectivity and
 * ApiClient to this handler and to files in its own temp folder, so client calls never leave the
 * process. Tests script replies by assigning Answer, for example Unreachable to act like a refused
 * connection. Dispose stops Connectivity and removes the folder.
 */
using System.Net;
using System.Text;
using EldeVex.Core.Networking;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Services;

namespace EldeVex.Tests;

/// <summary>
/// A backend answered by a function, and a client wired to it through a temp data folder.
/// Each request is recorded with its Idempotency-Key.
/// </summary>
internal sealed class TestServer : HttpMessageHandler, IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("eldevex-").FullName;
    /// <summary>
    /// SendAsync adds to the list under a lock on the list itself.
    /// </summary>
    public readonly List<(string Method, string Path, string? Key, string Body)> Requests = new();
    /// <summary>
    /// Until a test replaces it, every request gets 200 with an empty JSON object.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer = _ => Json(200, "{}");

    public TestServer()
    {
        // The base URL is never contacted, because this handler answers everything.
        Settings = new AppSettings(Path.Combine(Folder, "settings.json")) { ApiBaseUrl = "https://api.test.example" };
        Auth = new AuthStore(new SecretStore(Path.Combine(Folder, "secrets.json")));
        Net = new Connectivity(Settings, this);
        Client = new ApiClient(Settings, Auth, Net, this);
    }

    public AppSettings Settings { get; }
    public AuthStore Auth { get; }
    public Connectivity Net { get; }
    public ApiClient Client { get; }

    public static HttpResponseMessage Json(int status, string body)
        => new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener right after leaves that port
        // unused.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Waits until <paramref name="condition"/> holds, for at most 10 s.</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        // The condition is checked before any delay, so one that already holds returns at once.
        // Otherwise the loop polls every 20 ms and throws once waited reaches 10020, after 501
        // delays.
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    public static HttpResponseMessage Unreachable(HttpRequestMessage _) => throw new HttpRequestException("connection refused");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Takes only the first Idempotency-Key value, or null when the header is absent.
        var key = request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.First() : null;
        lock (Requests) Requests.Add((request.Method.Method, request.RequestUri!.AbsolutePath, key, body));
        return Answer(request);
    }

    public new void Dispose()
    {
        Net.Dispose();
        // An IOException while deleting the folder is swallowed, so the test itself does not fail.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
