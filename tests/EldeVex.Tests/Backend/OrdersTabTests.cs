/*
 * Tests the Orders tab, OrdersViewModel over OrdersStore, against the backend that Till starts,
 * plus the pure split helpers in OrdersSplit and OrdersFormat. Orders are created on tables
 * through the Upsert helper and listed in the feed. They are then filtered by status, searched by
 * phone, refreshed, and opened as a card that loads the order again from the server. The
 * wide-window tests check the Shown order beside the feed and how it moves between Selected and
 * Shown as IsSplit changes. The offline test checks the cached snapshot.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline;
using EldeVex.Core.Services;
using EldeVex.Features.Orders;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The Orders tab: OrdersViewModel over OrdersStore, against the backend stand-in.</summary>
public sealed class OrdersTabTests
{
    [Fact]
    public Task The_feed_lists_filters_searches_refreshes_and_opens_orders_and_shows_the_snapshot_offline() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Shift.OpenAsync("Анна", 0m, null);
        // Only the espresso order carries a phone number, so the phone search below has exactly
        // one match.
        var espresso = await Upsert(till, "tbl-1", "dish-espresso", 1, phone: "+7 900 111-22-33");
        var syrniki = await Upsert(till, "tbl-2", "dish-syrniki", 2);
        // Paying the syrniki order through the outbox makes it the one Completed order; the flush
        // sends it before the tab loads.
        till.Outbox.Enqueue(new OutboxOperation
        {
            Kind = OutboxKind.PayOrder, TableId = "tbl-2", OrderServerId = syrniki.Id,
            Pay = new PayOrderRequestDto { PaymentMethod = "cash", Amount = syrniki.Total, ClientRequestId = "pay-s" },
        });
        await till.Outbox.FlushAsync();
        // The dispatcher argument runs each action inline, so the view model's updates happen
        // synchronously in the test.
        var tab = new OrdersViewModel(till.OrderList, till.Settings, action => action());

        await tab.RefreshCommand.ExecuteAsync(null);
        // The newest order comes first: syrniki was created after espresso (and then paid).
        Assert.Equal([syrniki.Id, espresso.Id], tab.Rows.Select(r => r.Id));
        Assert.Equal("2 заказа · " + Money.Rub(espresso.Total + syrniki.Total), tab.FooterText);
        // The footer is recomputed from the settings as soon as HideRevenue changes, with no
        // refresh, dropping the sum.
        till.Settings.HideRevenue = true;
        Assert.Equal("2 заказа", tab.FooterText);

        // The Completed chip leaves only the paid syrniki order and becomes the only selected
        // chip.
        await tab.SelectStatusCommand.ExecuteAsync(tab.Chips.Single(c => c.Status == OrderStatus.Completed));
        Assert.Equal([syrniki.Id], tab.Rows.Select(r => r.Id));
        Assert.Equal(["Завершены"], tab.Chips.Where(c => c.IsSelected).Select(c => c.Title));
        await tab.SelectStatusCommand.ExecuteAsync(tab.Chips[0]);

        // Surrounding spaces are ignored and the digits match the stored "+7 900 111-22-33",
        // giving only the espresso order.
        tab.SearchText = " 900 111 ";
        await tab.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal([espresso.Id], tab.Rows.Select(r => r.Id));
        await tab.ClearSearchCommand.ExecuteAsync(null);

        var latte = await Upsert(till, "tbl-3", "dish-latte", 1);
        await tab.RefreshCommand.ExecuteAsync(null);
        // A refresh picks up the new latte order at the top of the feed.
        Assert.Equal([latte.Id, syrniki.Id, espresso.Id], tab.Rows.Select(r => r.Id));

        // Opening row 1, the syrniki order, shows its card at once and loads it again from the
        // server; the test waits for IsLoading to clear.
        tab.OpenOrderCommand.Execute(tab.Rows[1]);
        var card = tab.Selected!;
        await TestServer.UntilAsync(() => !card.IsLoading);
        Assert.Null(card.LoadError);
        Assert.Equal("Стол 2", card.Meta[0].Value);
        // The single item line reads quantity × unit price, here 2 × the syrniki price.
        Assert.Equal("2 × " + Money.Rub(syrniki.Items[0].Price), Assert.Single(card.Items).QuantityFormatted);
        var paid = Assert.Single(card.Payments);
        Assert.Equal((PaymentMethods.Title("cash"), Money.Rub(syrniki.Total), true), (paid.MethodTitle, paid.AmountFormatted, paid.IsPaid));
        tab.CloseOrderCommand.Execute(null);
        Assert.False(tab.HasSelection);

        await till.Cache.FlushAsync();
        till.Settings.ApiBaseUrl = Till.DeadAddress();
        // A new store over the same cache, with the server unreachable, lists the three orders
        // saved by the earlier flush, and the footer names the snapshot time.
        var offline = new OrdersViewModel(new OrdersStore(till.Orders, till.Cache, till.Net), till.Settings, action => action());
        await offline.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(3, offline.Rows.Count);
        Assert.StartsWith("3 заказа · снимок от ", offline.FooterText);
    });

    [Fact]
    public Task On_a_wide_window_the_picked_order_stays_beside_the_feed_and_an_order_that_failed_to_reload_says_so() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var first = await Upsert(till, "tbl-1", "dish-espresso", 1);
        var second = await Upsert(till, "tbl-2", "dish-latte", 1);
        var tab = new OrdersViewModel(till.OrderList, till.Settings, action => action());
        await tab.RefreshCommand.ExecuteAsync(null);

        // In split mode, with nothing picked, the shown order defaults to the top row, the most
        // recent order.
        tab.IsSplit = true;
        Assert.Equal(second.Id, tab.ShownId);
        // In split mode, opening a row changes only the shown order; Selected, the overlay card,
        // stays null.
        tab.OpenOrderCommand.Execute(tab.Rows[1]);
        Assert.Equal(first.Id, tab.ShownId);
        Assert.Null(tab.Selected);
        await TestServer.UntilAsync(() => !tab.Shown!.IsLoading);

        // A newer order arrives at the top after the refresh, yet the order the user picked stays
        // shown.
        await Upsert(till, "tbl-3", "dish-latte", 2);
        await tab.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(first.Id, tab.ShownId);

        // Leaving split mode drops the shown order.
        tab.IsSplit = false;
        Assert.False(tab.HasShown);
        till.Settings.ApiBaseUrl = Till.DeadAddress();
        // The order opens from the feed row, and its failed reload leaves that error text on the
        // card.
        tab.OpenOrderCommand.Execute(tab.Rows[0]);
        await TestServer.UntilAsync(() => !tab.Selected!.IsLoading);
        Assert.Equal("Не удалось обновить — показаны данные из списка", tab.Selected!.LoadError);
    });

    [Fact]
    public Task The_view_shows_the_feed_and_the_card_over_it_on_a_narrow_window_and_beside_it_on_a_wide_one() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await Upsert(till, "tbl-1", "dish-espresso", 1);
        var tab = new OrdersViewModel(till.OrderList, till.Settings, action => action());
        await tab.RefreshCommand.ExecuteAsync(null);

        // The window work runs inside UiSession.Run so that Avalonia layout happens on the UI
        // thread.
        UiSession.Run(() =>
        {
            // An 800-wide window is narrow, so the tab is not split; the footer for one order
            // includes its total.
            var window = new Window { Width = 800, Height = 700, Content = new OrdersView { DataContext = tab } };
            window.Show();
            window.UpdateLayout();
            Assert.False(tab.IsSplit);
            Assert.Contains(Texts(window), t => t == "1 заказ · " + tab.Rows[0].TotalFormatted);

            tab.OpenOrderCommand.Execute(tab.Rows[0]);
            window.UpdateLayout();
            // Opening the row lays the card over the feed, and its title and item line are
            // visible.
            Assert.Contains(Texts(window), t => t == "Заказ #1");
            Assert.Contains(Texts(window), t => t == "1 × " + tab.Rows[0].TotalFormatted);

            window.Width = 1200;
            // Pending dispatcher jobs are run so the size change reaches the view model and turns
            // IsSplit on before layout is checked.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Assert.True(tab.IsSplit);
            // Widening moves the open order out of Selected into Shown, so the same order stays
            // visible beside the feed.
            Assert.Equal((false, tab.Rows[0].Id), (tab.HasSelection, tab.ShownId));
            Assert.Contains(Texts(window), t => t == "Заказ #1");
            window.Close();
        });
    });

    /// <summary>
    /// Only effectively visible text blocks are returned, so text on collapsed or hidden parts of
    /// the view does not count.
    /// </summary>
    private static IEnumerable<string?> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    [Fact]
    public void The_feed_splits_from_a_page_of_1040_and_shows_the_picked_order_or_the_top_one()
    {
        // The split starts at exactly 1040; 1039 stays single-column.
        Assert.True(OrdersSplit.Splits(1040));
        Assert.False(OrdersSplit.Splits(1039));

        var now = DateTimeOffset.UtcNow;
        OrderDto[] feed = [Order("a", now), Order("b", now)];
        // The picked id is shown when it is in the feed. An id no longer in the feed falls back to
        // the first order, and an empty feed gives null.
        Assert.Equal("b", OrdersSplit.ShownOrder(feed, "b")!.Id);
        Assert.Equal("a", OrdersSplit.ShownOrder(feed, "gone")!.Id);
        Assert.Null(OrdersSplit.ShownOrder([], "a"));

        // The feed's copy replaces the shown one only when it is not older: an equal UpdatedAt is
        // taken, one second older is not.
        Assert.True(OrdersSplit.TakesFeedVersion(Order("a", now), Order("a", now)));
        Assert.False(OrdersSplit.TakesFeedVersion(Order("a", now), Order("a", now.AddSeconds(-1))));

        // The converter is called directly with invariant culture and its boxed result is cast to
        // bool.
        bool Shown(params object?[] values) => (bool)OrdersFormat.IsShown.Convert(values, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture)!;
        // The match is case-sensitive, and a null or missing second value is never shown.
        Assert.True(Shown("a", "a"));
        Assert.False(Shown("a", "A"));
        Assert.False(Shown("a", null));
        Assert.False(Shown("a"));
    }

    private static OrderDto Order(string id, DateTimeOffset updatedAt) => new() { Id = id, UpdatedAt = updatedAt };

    /// <summary>
    /// Each table gets a fixed request id and idempotency key built from its table id, so every
    /// call makes one hall order per table.
    /// </summary>
    private static Task<OrderDto> Upsert(Till till, string tableId, string dishId, int quantity, string? phone = null)
        => till.Tables.UpsertOrderAsync(tableId, new UpsertTableOrderRequestDto
        {
            Items = [new UpsertTableOrderItemDto { DishId = dishId, Quantity = quantity }], CustomerPhone = phone,
            OrderType = "hall", ClientRequestId = "local-" + tableId, ClientCreatedAt = DateTimeOffset.UtcNow.ToString("o"),
        }, default, "key-" + tableId);
}
