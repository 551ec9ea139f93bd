// The fiscal register stand-in's HTTP server: POST /api/<method> answered by a Register, plus the
// two helper routes POST /stub/drop-next and GET /stub/state (see Program.cs). Program.cs starts it
// from the command line; tests start it in-process on a free loopback port (port 0).

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace EldeVex.Stubs.FiscalRegister;

public sealed class RegisterServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>Whose replies to drop, in turn: a method name, or "*" for any.</summary>
    private readonly ConcurrentQueue<string> _drops = new();

    private RegisterServer(WebApplication app, Register register)
    {
        _app = app;
        Register = register;
    }

    /// <summary>The register's state behind the routes.</summary>
    public Register Register { get; }

    /// <summary>The loopback port the server listens on.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static async Task<RegisterServer> StartAsync(int port, int busyAfterPrint, TimeSpan shiftLimit, Action<string>? log = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var server = new RegisterServer(app, new Register(busyAfterPrint, shiftLimit));
        server.Map(log ?? (_ => { }));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.Port = new Uri(address).Port;
        return server;
    }

    /// <summary>
    /// The next /api/ request (of <paramref name="method"/>, or any with "*") is carried out, then
    /// its connection is cut with no reply. Each call drops one more reply, after those asked before.
    /// </summary>
    public void DropNextReply(string method = "*") => _drops.Enqueue(method);

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map(Action<string> log)
    {
        _app.MapPost("/api/{method}", async (string method, HttpContext context) =>
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            var answer = Register.Handle(method, text);
            log($"fiscal register stand-in: {method} -> {answer.Rc}");
            if (_drops.TryPeek(out var drop) && (drop == "*" || drop == method) && _drops.TryDequeue(out _))
            {
                log("fiscal register stand-in: reply dropped on purpose");
                context.Abort();
                return Results.Empty;
            }

            return answer.Body is null
                ? Results.NotFound()
                : Results.Text(answer.Body.ToJsonString(Register.Json), "application/json; charset=utf-8", Encoding.UTF8);
        });
        _app.MapPost("/stub/drop-next", (string? method) =>
        {
            DropNextReply(method ?? "*");
            return Results.Text($"the next /api/{method ?? ""} reply will be dropped\n");
        });
        _app.MapGet("/stub/state", () => Results.Text(Register.State().ToJsonString(Register.Json), "application/json; charset=utf-8"));
    }
}
