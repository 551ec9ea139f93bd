// Stand-in for the cashier backend: the web host — routes the program calls, the device key
// check, Idempotency-Key answers and the realtime socket at /ws/cashier/.
using System.Net.WebSockets;
using System.Text.Json;
using EldeVex.Core.Networking.Dto;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace EldeVex.Stubs.Backend;

/// <summary>Builds and starts the stand-in; used by Program and, in-process, by the tests.</summary>
public static class BackendHost
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>seed.json beside the program, unless another file is named.</summary>
    public static string DefaultSeed => Path.Combine(AppContext.BaseDirectory, "seed.json");

    /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 takes a free one; see <see cref="Address"/>).</summary>
    public static async Task<WebApplication> StartAsync(string url, string? seedPath = null)
    {
        var app = Build(["--urls", url], seedPath);
        await app.StartAsync();
        return app;
    }

    /// <summary>The address the started stand-in listens on, e.g. http://127.0.0.1:5080.</summary>
    public static string Address(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static BackendState State(WebApplication app) => app.Services.GetRequiredService<BackendState>();

    public static WebApplication Build(string[] args, string? seedPath)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = Json.Encoder);
        var state = new BackendState(Seed.Load(seedPath ?? DefaultSeed, Json), Json);
        var hub = new Hub();
        state.Publish = hub.Publish;
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/", StringComparison.Ordinal) && !path.StartsWith("/api/public/", StringComparison.Ordinal))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                Device? device;
                lock (state.Gate) device = state.DeviceByKey(header.StartsWith("Api-Key ", StringComparison.Ordinal) ? header[8..].Trim() : null);
                if (device is null)
                {
                    await Write(ctx, Reply.Fail(401, "UNAUTHORIZED", "Устройство не авторизовано — привяжите кассу заново"));
                    return;
                }
                ctx.Items[nameof(Device)] = device;
            }
            await next();
        });
        Map(app, state);
        app.Map("/ws/cashier/", async ctx =>
        {
            Device? device;
            lock (state.Gate) device = state.DeviceByKey(ctx.Request.Query["key"]);
            if (!ctx.WebSockets.IsWebSocketRequest || device is null)
            {
                ctx.Response.StatusCode = device is null ? 401 : 400;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var stopping = app.Lifetime.ApplicationStopping;
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            await hub.RunAsync(socket, both.Token);
        });
        return app;
    }

    private static void Map(WebApplication app, BackendState s)
    {
        app.MapGet("/health/", () => Results.Json(new { status = "ok" }));
        app.MapGet("/api/public/instances", (HttpContext c) => Results.Json(new
        {
            instances = new[] { new { code = "RU", name = "Россия", apiUrl = $"{c.Request.Scheme}://{c.Request.Host}" } },
            current = "RU",
        }));
        app.MapPost("/api/public/devices/pair", (HttpContext c, DevicePairRequestDto b) => Run(c, _ => s.Pair(b)));

        var k = app.MapGroup("/api/cashier");
        k.MapGet("/kassa/shift/", (HttpContext c) => Run(c, _ => s.ActiveShift()));
        k.MapPost("/kassa/shift/", (HttpContext c, OpenShiftRequestDto b) => Run(c, d => s.OpenShiftNow(d, b), once: true));
        k.MapPatch("/kassa/shift/", (HttpContext c, CloseShiftRequestDto b) => Run(c, _ => s.CloseShiftNow(b), once: true));

        k.MapGet("/tables/", (HttpContext c) => Run(c, _ => s.Tables()));
        k.MapPost("/tables/", (HttpContext c, CreateTableRequestDto b) => Run(c, _ => s.CreateTable(b)));
        k.MapPatch("/tables/{id}/", (HttpContext c, string id, UpdateTableRequestDto b) => Run(c, _ => s.UpdateTable(id, b)));
        k.MapGet("/tables/{id}/order/", (HttpContext c, string id) => Run(c, _ => s.TableOrder(id)));
        k.MapPost("/tables/{id}/order/", (HttpContext c, string id, UpsertTableOrderRequestDto b) => Run(c, _ => s.UpsertOrder(id, b), once: true));
        k.MapPost("/tables/{id}/pay/", (HttpContext c, string id, PayOrderRequestDto b) => Run(c, _ => s.PayTable(id, b), once: true));

        k.MapGet("/orders/", (HttpContext c, string? status, string? q, int? limit, int? offset)
            => Run(c, _ => s.Orders(status, q, limit ?? 50, offset ?? 0)));
        k.MapGet("/orders/{id}/", (HttpContext c, string id) => Run(c, _ => s.Order(id)));
        k.MapPost("/orders/{id}/cancel/", (HttpContext c, string id, CancelOrderRequestDto b) => Run(c, _ => s.CancelOrder(id), once: true));
        k.MapPost("/orders/{id}/move/", (HttpContext c, string id, MoveOrderRequestDto b) => Run(c, _ => s.MoveOrder(id, b), once: true));

        k.MapPost("/sync/", (HttpContext c, SyncRequestDto b) => Run(c, _ => s.Sync(b), once: true));
        k.MapPost("/sync/heartbeat/", (HttpContext c, HeartbeatRequestDto b) => Run(c, d => s.Heartbeat(d, b)));

        k.MapGet("/menu/", (HttpContext c) => Run(c, _ => s.Menu()));
        k.MapPost("/menu/sections/", (HttpContext c, CreateMenuSectionRequestDto b) => Run(c, _ => s.CreateSection(b)));
        k.MapGet("/menu-board/", (HttpContext c) => Run(c, _ => s.MenuBoard()));
        k.MapPatch("/menu-board/", (HttpContext c, UpdateMenuBoardRequestDto b) => Run(c, _ => s.SaveMenuBoard(b)));
        k.MapGet("/payment-settings/", (HttpContext c) => Run(c, _ => s.PaymentSettings()));
        k.MapGet("/config/", (HttpContext c) => Run(c, _ => s.DeviceConfig()));

        k.MapGet("/warehouse/supplies/", (HttpContext c) => Run(c, _ => s.Supplies()));
        k.MapPost("/warehouse/supplies/", (HttpContext c, CreateSupplyRequestDto b) => Run(c, _ => s.CreateSupply(b)));
        k.MapGet("/warehouse/stock-items/", (HttpContext c) => Run(c, _ => s.StockItems()));
        k.MapGet("/warehouse/write-offs/", (HttpContext c) => Run(c, _ => s.WriteOffs()));
        k.MapPost("/warehouse/write-offs/", (HttpContext c, CreateWriteOffRequestDto b) => Run(c, d => s.WriteOff(d, b), once: true));
        k.MapGet("/warehouse/expenses/", (HttpContext c) => Run(c, _ => s.Expenses()));
        k.MapPost("/warehouse/expenses/", (HttpContext c, CreateKassaExpenseRequestDto b) => Run(c, _ => s.CreateExpense(b), once: true));
        k.MapGet("/warehouse/expense-categories/", (HttpContext c) => Run(c, _ => s.ExpenseCategories()));

        k.MapGet("/store/suppliers/", (HttpContext c) => Run(c, _ => s.Suppliers()));
        k.MapGet("/store/suppliers/{id}/", (HttpContext c, string id) => Run(c, _ => s.Catalog(id)));
        k.MapGet("/store/orders/", (HttpContext c) => Run(c, _ => s.PurchaseOrders()));
        k.MapPost("/store/orders/", (HttpContext c, CreatePurchaseOrderRequestDto b) => Run(c, _ => s.CreatePurchase(b)));
        k.MapPost("/store/orders/{id}/receive/", (HttpContext c, string id, ReceivePurchaseOrderRequestDto b) => Run(c, _ => s.ReceivePurchase(id, b)));
        k.MapPost("/store/orders/{id}/cancel/", (HttpContext c, string id) => Run(c, _ => s.CancelPurchase(id)));

        k.MapPost("/customer-display/state/", (HttpContext c, PublishDisplayStateRequestDto b) => Run(c, d => s.PublishDisplay(d, b)));
        k.MapGet("/customer-display/state/", (HttpContext c, string source) => Run(c, _ => s.DisplaySnapshot(source)));
        k.MapGet("/customer-display/sources/", (HttpContext c) => Run(c, _ => s.DisplaySources()));

        k.MapGet("/kitchen-tickets/", (HttpContext c) => Run(c, d => s.Tickets(d)));
        k.MapPost("/kitchen-tickets/claim/", (HttpContext c, ClaimKitchenTicketsRequestDto b) => Run(c, d => s.ClaimTickets(d, b)));
        k.MapPost("/kitchen-tickets/ack/", (HttpContext c, KitchenTicketIdsRequestDto b) => Run(c, d => s.AckTickets(d, b)));
        k.MapPost("/kitchen-tickets/release/", (HttpContext c, KitchenTicketIdsRequestDto b) => Run(c, d => s.ReleaseTickets(d, b)));

        var f = app.MapGroup("/api/fiscal/device");
        f.MapGet("/tasks/", (HttpContext c) => Run(c, d => s.FiscalTasks(d)));
        f.MapPost("/tasks/claim", (HttpContext c, FiscalTaskIdsRequestDto b) => Run(c, d => s.ClaimFiscalTasks(d, b)));
        f.MapPost("/tasks/release", (HttpContext c, FiscalTaskReleaseRequestDto b) => Run(c, d => s.ReleaseFiscalTasks(d, b)));
        f.MapPost("/documents", (HttpContext c, FiscalDocumentRequestDto b) => Run(c, _ => s.FiscalDocument(b)));

        // Other parties' parts, for trying the jobs that wait on them (no device key).
        app.MapPost("/stub/tables/{id}/waiter-ticket", (HttpContext c, string id, WaiterTicketRequest b) => Run(c, _ => s.WaiterTicket(id, b)));
        app.MapPost("/stub/tables/{id}/app-payment", (HttpContext c, string id) => Run(c, _ => s.AppPayment(id)));
        app.MapPost("/stub/orders/{id}/refund", (HttpContext c, string id) => Run(c, _ => s.RequestRefund(id)));
        app.MapPost("/stub/store/orders/{id}/ship", (HttpContext c, string id) => Run(c, _ => s.ShipPurchase(id)));
    }

    /// <summary>
    /// Runs a route's work under the state's lock. With <paramref name="once"/>, the request's
    /// Idempotency-Key gets its first answer again, and the key is echoed back.
    /// </summary>
    private static IResult Run(HttpContext c, Func<Device, BackendState, Reply> work, bool once = false)
    {
        var state = c.RequestServices.GetRequiredService<BackendState>();
        var device = c.Items[nameof(Device)] as Device ?? new Device("", "", "");
        var key = once ? c.Request.Headers["Idempotency-Key"].ToString() : null;
        Reply reply;
        lock (state.Gate) reply = state.Once(device, key, () => work(device, state));
        if (key is { Length: > 0 }) c.Response.Headers["Idempotency-Key"] = key;
        return Results.Json(reply.Body, Json, statusCode: reply.Status);
    }

    private static IResult Run(HttpContext c, Func<Device, Reply> work, bool once = false) => Run(c, (d, _) => work(d), once);

    private static Task Write(HttpContext c, Reply reply) => Results.Json(reply.Body, Json, statusCode: reply.Status).ExecuteAsync(c);

    /// <summary>The devices' open sockets; each frame goes to all of them.</summary>
    private sealed class Hub
    {
        private readonly Lock _gate = new();
        private readonly List<(WebSocket Socket, SemaphoreSlim Turn)> _sockets = new();

        public void Publish(KitchenTicketsFrameDto frame)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
            lock (_gate)
                foreach (var (socket, turn) in _sockets)
                    _ = SendAsync(socket, turn, bytes);
        }

        private static async Task SendAsync(WebSocket socket, SemaphoreSlim turn, byte[] bytes)
        {
            await turn.WaitAsync();
            try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { turn.Release(); }
        }

        public async Task RunAsync(WebSocket socket, CancellationToken ct)
        {
            var entry = (socket, new SemaphoreSlim(1, 1));
            lock (_gate) _sockets.Add(entry);
            var buffer = new byte[4096];
            try
            {
                while (socket.State == WebSocketState.Open && !(await socket.ReceiveAsync(buffer, ct)).CloseStatus.HasValue) { }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
            finally
            {
                lock (_gate) _sockets.Remove(entry);
            }
        }
    }
}
