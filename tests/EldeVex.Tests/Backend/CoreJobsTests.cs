using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Services;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The core jobs through the program's own classes, against the backend stand-in.</summary>
public class CoreJobsTests
{
    [Fact]
    public Task Pairing_with_a_code_stores_the_key_and_later_calls_pass() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync(paired: false);

        var session = await till.Pairing.PairAsync(" " + Till.Code + " ");

        Assert.True(till.Auth.IsPaired);
        Assert.Equal("Кофейня «Берёзка»", till.Auth.EstablishmentName);
        Assert.Equal(session.ApiKey, till.Auth.DeviceKey);
        Assert.Equal(10, (await till.Tables.ListAsync()).Count());
    });

    [Fact]
    public Task A_wrong_code_shows_the_servers_message_and_leaves_the_till_unpaired() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync(paired: false);

        var ex = await Assert.ThrowsAsync<ApiException>(() => till.Pairing.PairAsync("000000"));

        Assert.Equal(400, ex.Status);
        Assert.StartsWith("Код привязки не найден", ex.Message);
        Assert.False(till.Auth.IsPaired);
        var unpaired = await Assert.ThrowsAsync<ApiException>(() => till.Tables.ListAsync());
        Assert.True(unpaired.IsUnauthorized);
    });

    [Fact]
    public Task A_shift_opens_and_closes_with_its_totals() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Shift.RefreshAsync();
        Assert.False(till.Shift.IsOpen);

        await till.Shift.OpenAsync("Ирина", 3000m, null);
        Assert.True(till.Shift.IsOpen);
        Assert.Equal(3000m, ShiftStore.ExpectedCashOf(till.Shift.Current!));

        await till.Shift.CloseAsync(2990m, "недостача 10 ₽");
        Assert.False(till.Shift.IsOpen);
        Assert.Equal(-10m, till.Shift.Current!.Totals.CashDiff);
        Assert.Equal(1, till.Shift.Current.ShiftNumber);
    });

    [Fact]
    public Task The_menu_loads_and_is_kept_for_offline() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();

        await till.Menu.EnsureLoadedAsync();

        Assert.Equal(4, till.Menu.Categories.Count);
        Assert.Equal(3, till.Menu.DishById("dish-cappuccino")!.Modifiers.Count);
        Assert.Equal("VAT10", till.Menu.FiscalByDish["dish-syrniki"].VatCode);
        Assert.Equal(["Бар", "Кухня"], till.Menu.SectionNames);

        await till.Cache.FlushAsync();
        till.Settings.ApiBaseUrl = Till.DeadAddress();
        var offline = new MenuCatalogStore(new MenuApi(till.Api), till.Cache, till.Net);
        await offline.EnsureLoadedAsync();
        Assert.Equal(till.Menu.Categories.Select(c => c.Name), offline.Categories.Select(c => c.Name));
        Assert.NotNull(offline.DishById("dish-latte"));
    });

    [Fact]
    public Task An_order_written_offline_reaches_the_server_once_when_the_connection_is_back() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        till.Settings.ApiBaseUrl = Till.DeadAddress();
        var op = new OutboxOperation
        {
            Kind = OutboxKind.UpsertOrder, Title = "Стол 3 · 2 позиции", TableId = "tbl-3", TableKey = "tbl-3",
            OrderClientRequestId = "local-1",
            Upsert = new UpsertTableOrderRequestDto
            {
                Items = [new UpsertTableOrderItemDto { DishId = "dish-latte", Quantity = 2 }],
                OrderType = "hall", ClientRequestId = "local-1", ClientCreatedAt = DateTimeOffset.UtcNow.ToString("o"),
                MergeWaiterItems = true,
            },
        };

        till.Outbox.Enqueue(op);
        await till.Outbox.FlushAsync();
        Assert.True(till.Outbox.HasPending);

        till.Settings.ApiBaseUrl = till.Address;
        await till.Outbox.FlushAsync();
        till.Outbox.Enqueue(op);
        await till.Outbox.FlushAsync();

        Assert.False(till.Outbox.HasPending);
        var orders = await till.Orders.ListAsync(new("NEW", "", 50, 0));
        var order = Assert.Single(orders.Results);
        Assert.Equal("local-1", order.ClientRequestId);
        Assert.Equal(540m, order.Total);
        Assert.Equal(order.Id, (await till.Tables.CurrentOrderAsync("tbl-3"))!.Id);
    });

    [Fact]
    public Task The_orders_list_shows_the_tills_orders_and_filters_by_status() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var first = await till.Tables.UpsertOrderAsync("tbl-1", Snapshot("a", "dish-espresso", 1), default, "key-a");
        await till.Tables.UpsertOrderAsync("tbl-2", Snapshot("b", "dish-syrniki", 2), default, "key-b");
        await till.Orders.CancelAsync(first.Id, [], default, "key-cancel");

        await till.OrderList.RefreshAsync();
        Assert.Equal(2, till.OrderList.Total);

        till.OrderList.StatusFilter = OrderStatus.Cancelled;
        await till.OrderList.RefreshAsync();
        var cancelled = Assert.Single(till.OrderList.Orders);
        Assert.Equal(first.Id, cancelled.Id);
        Assert.True(cancelled.ClosedOnServer);
    });

    [Fact]
    public Task Device_config_brings_permissions_and_fiscal_settings() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();

        await till.Config.RefreshAsync();

        Assert.True(till.Config.Can(DeviceConfigStore.ShiftOpenPermission));
        Assert.True(till.Config.FiscalSkipAllowed);
        Assert.True(till.Config.CanAddKassaExpense);
        Assert.True(till.Config.IsFiscat);
        Assert.Equal("inpas", till.Config.Acquiring!.NormalizedProvider);
        Assert.False(till.Settings.ShiftCloseDenied);
        Assert.True(File.Exists(Path.Combine(till.Folder, "fiscal-config.json")));
    });

    private static UpsertTableOrderRequestDto Snapshot(string localId, string dishId, int quantity) => new()
    {
        Items = [new UpsertTableOrderItemDto { DishId = dishId, Quantity = quantity }],
        OrderType = "hall", ClientRequestId = localId, ClientCreatedAt = DateTimeOffset.UtcNow.ToString("o"),
    };
}
