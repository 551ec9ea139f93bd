using System.Text.Json.Nodes;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Features.Shift;
using EldeVex.Stubs.FiscalRegister;

namespace EldeVex.Tests;

/// <summary>
/// The fiscal register stand-in on a free loopback port and the program's fiscal services pointed
/// at it, with their files in a temp folder. <see cref="Restart"/> builds the services afresh from
/// the same files, as a new process would.
/// </summary>
internal sealed class FiscalStand : IAsyncDisposable
{
    /// <summary>Short busy pauses: the stand-in answers "busy" once after each printed document.</summary>
    private static readonly FiscatTiming Timing = new() { BusyRetryDelayMs = 20, BusyRetryBudgetMs = 5000 };

    private readonly string _folder = Directory.CreateTempSubdirectory("eldevex-fiscal-").FullName;

    private FiscalStand(RegisterServer server, FiscalApi? api)
    {
        Server = server;
        var device = new FiscalSettingsStore(Path.Combine(_folder, "fiscal-device.json"));
        device.Save(new FiscalDeviceProfile { Host = "127.0.0.1", Port = server.Port });
        Services = Restart(api);
    }

    public RegisterServer Server { get; }

    public FiscalServices Services { get; }

    /// <summary>The register's state: drawer (exchangeBalance), receiptNumber, fdNumber, operations.</summary>
    public JsonObject State => Server.Register.State();

    public long Number(string name) => State[name]!.GetValue<long>();

    /// <summary>
    /// With <paramref name="api"/> the services reach the backend (refund tasks, documents);
    /// <paramref name="log"/> hears each request as "…: method -> rc" before it is answered.
    /// </summary>
    public static async Task<FiscalStand> StartAsync(FiscalApi? api = null, Action<string>? log = null)
        => new(await RegisterServer.StartAsync(0, busyAfterPrint: 1, TimeSpan.FromHours(24), log), api);

    /// <summary>The register's shift opened for the till's shift, with <paramref name="kopecks"/> in the drawer.</summary>
    public async Task CashInAsync(ShiftFiscal fiscal, long kopecks)
    {
        var ctx = fiscal.Context();
        await Services.Shifts.OpenForShiftAsync(ctx);
        await Services.Shifts.AddCashAsync(kopecks, ctx, "Размен");
    }

    public FiscalServices Restart(FiscalApi? api = null)
    {
        var device = new FiscalSettingsStore(Path.Combine(_folder, "fiscal-device.json"));
        return new FiscalServices(device, new FiscalRegistrar(device, Timing),
            journalPath: Path.Combine(_folder, "fiscal-journal.jsonl"), api: api);
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
