extern alias backend;
using System.Text.Json.Nodes;
using backend::EldeVex.Stubs.Backend;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Services;
using EldeVex.Features.Payment;
using EldeVex.Features.Shift;
using Microsoft.AspNetCore.Builder;

namespace EldeVex.Tests.Backend;

/// <summary>
/// The backend stand-in on a free loopback port, and the program's classes joined as App.axaml.cs
/// joins them (settings → auth → connectivity → ApiClient → endpoints → stores), with their files
/// in a temp folder.
/// </summary>
internal sealed class Till : IAsyncDisposable
{
    /// <summary>The first pairing code in stubs/Backend/seed.json.</summary>
    public const string Code = "482913";

    private readonly WebApplication _server;
    public readonly string Folder = Directory.CreateTempSubdirectory("eldevex-till-").FullName;

    private Till(WebApplication server)
    {
        _server = server;
        Address = BackendHost.Address(server);
        Settings = new AppSettings(Path.Combine(Folder, "settings.json")) { ApiBaseUrl = Address, ServerAddressIsCustom = true };
        Auth = new AuthStore(new SecretStore(Path.Combine(Folder, "secrets.json")));
        Instances = new InstanceDirectory(Settings, Auth, "https://api.galvitec.example");
        Net = new Connectivity(Settings);
        Api = new ApiClient(Settings, Auth, Net);
        Pairing = new PairingApi(Api, Auth, Settings, Instances);
        Tables = new TablesApi(Api);
        Orders = new OrdersApi(Api);
        var shifts = new ShiftsApi(Api);
        Cache = new LocalCache(Path.Combine(Folder, "cache"));
        Outbox = new Outbox(shifts, Tables, Orders, Net, Path.Combine(Folder, "outbox.json"), new SyncApi(Api));
        Shift = new ShiftStore(shifts, Cache, Outbox, Net);
        Menu = new MenuCatalogStore(new MenuApi(Api), Cache, Net);
        OrderList = new OrdersStore(Orders, Cache, Net);
        Config = new DeviceConfigStore(new StoreApi(Api), Settings, Path.Combine(Folder, "fiscal-config.json"));
    }

    public string Address { get; }
    public AppSettings Settings { get; }
    public AuthStore Auth { get; }
    public InstanceDirectory Instances { get; }
    public Connectivity Net { get; }
    public ApiClient Api { get; }
    public PairingApi Pairing { get; }
    public TablesApi Tables { get; }
    public OrdersApi Orders { get; }
    public LocalCache Cache { get; }
    public Outbox Outbox { get; }
    public ShiftStore Shift { get; }
    public MenuCatalogStore Menu { get; }
    public OrdersStore OrderList { get; }
    public DeviceConfigStore Config { get; }

    /// <summary>A stand-in with its seed (or <paramref name="seed"/>); the till paired with <see cref="Code"/> unless told otherwise.</summary>
    public static async Task<Till> StartAsync(bool paired = true, string? seed = null)
    {
        var till = new Till(await BackendHost.StartAsync("http://127.0.0.1:0", seed));
        if (paired) await till.Pairing.PairAsync(Code);
        return till;
    }

    /// <summary>A paired till with the device's settings read and Анна's shift open with <paramref name="openingCash"/>.</summary>
    public static async Task<Till> StartShiftAsync(decimal openingCash)
    {
        var till = await StartAsync();
        await till.Config.RefreshAsync();
        await till.Shift.OpenAsync("Анна", openingCash, null);
        return till;
    }

    /// <summary>ShiftFiscal over this till's stores and the register stand-in, as ShellViewModel.cs joins it.</summary>
    public ShiftFiscal FiscalOn(FiscalStand stand)
        => new(new FiscalCheckout(Config, Menu, Shift, stand.Services), Shift, stand.Services);

    /// <summary>A copy of stubs/Backend/seed.json whose device lacks <paramref name="permission"/>; its path.</summary>
    public static string SeedWithout(string permission)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var rights = seed["device_config"]!["permissions"]!.AsArray();
        rights.Remove(rights.First(p => p!.GetValue<string>() == permission));
        var path = Path.Combine(Directory.CreateTempSubdirectory("eldevex-seed-").FullName, "seed.json");
        File.WriteAllText(path, seed.ToJsonString());
        return path;
    }

    /// <summary>A loopback address where nothing listens: the server as a till without a connection sees it.</summary>
    public static string DeadAddress() => "http://127.0.0.1:" + TestServer.FreePort();

    public async ValueTask DisposeAsync()
    {
        Outbox.Dispose();
        Net.Dispose();
        await _server.DisposeAsync();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
