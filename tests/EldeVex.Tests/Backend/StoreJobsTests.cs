/*
 * Tests the supplier store end to end, through StoreViewModel and its catalog, cart and order
 * cards, over a StoreStore built on StoreApi against a started Till. The till's HTTP address also
 * serves /stub routes that ship an order the way a supplier would. A FiscalStand acts as the
 * register when an order is paid from the till. Assertions cover both the view models and what the
 * store reloads from the server, and one catalog is answered by a TestServer with a fixed reply.
 */
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;
using EldeVex.Features.Store;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The supplier store through StoreViewModel and StoreStore, against the backend stand-in's suppliers.</summary>
public sealed class StoreJobsTests
{
    /// <summary>
    /// Supplier ids that the till's server answers catalogs for. Tests use them to fetch catalogs
    /// straight from the store.
    /// </summary>
    private const string Farm = "sup-ferma";
    private const string Roastery = "sup-roast";

    /// <summary>
    /// The shift opens with 0 in the till's drawer, so paying from the till goes through the
    /// cash-shortage step, while the register holds the cash to pay out.
    /// </summary>
    [Fact]
    public Task An_order_placed_from_the_cart_is_received_paid_from_the_till_and_cashed_out_on_the_register() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartShiftAsync(0m);
        await using var stand = await FiscalStand.StartAsync();
        var fiscal = till.FiscalOn(stand);
        var store = new StoreStore(new StoreApi(till.Api));
        using var shop = new StoreViewModel(store, till.Shift, till.Settings, fiscal);

        // Suppliers, searched by a tag; the farm's catalog and a product card.
        await shop.ActivateAsync();
        // Two suppliers are listed before the search. The tag typed in upper case with a trailing
        // space still narrows them to one tile.
        Assert.Equal(2, shop.Tiles.Count);
        shop.Search = "МОЛОЧКА ";
        var tile = Assert.Single(shop.Tiles);
        await shop.OpenSupplierCommand.ExecuteAsync(tile);
        var catalog = shop.Catalog!;
        Assert.Equal((StorePage.Catalog, "Ферма «Заречье»"), (shop.Page, shop.SubHeaderTitle));
        var curd = catalog.Products.Single(p => p.Id == "p-tvorog");
        curd.OpenCommand.Execute(null);
        Assert.Same(curd, shop.ProductDetail);

        // Six packs of curd (6 × 520 ₽) pass the farm's minimum of 3000 ₽.
        curd.AddCommand.Execute(null);
        // Add puts in the first pack, and the loop adds the other five.
        for (var i = 0; i < 5; i++) curd.IncrementCommand.Execute(null);
        Assert.Equal((6m, true), (curd.Qty, catalog.IsCartBarVisible));
        shop.CloseProductCommand.Execute(null);
        shop.OpenCartCommand.Execute(null);
        var cart = shop.Cart!;
        Assert.True(cart.CanSubmit);
        (cart.Phone, cart.Address, cart.Comment) = ("+7 900 000-00-00", "Тверь, Советская, 1", "К чёрному входу");
        await cart.SubmitCommand.ExecuteAsync(null);
        Assert.True(cart.IsPlaced, cart.Error);
        cart.CloseCommand.Execute(null);
        // Placing the order empties the cart and returns the shop to the catalog page.
        Assert.Equal((StorePage.Catalog, true), (shop.Page, store.IsCartEmpty));

        // The farm ships it; it shows under my orders.
        using (var supplier = new HttpClient { BaseAddress = new Uri(till.Address) })
            (await supplier.PostAsync($"/stub/store/orders/{store.Orders[0].Id}/ship", null)).EnsureSuccessStatusCode();
        // OpenOrders reloads from the server, so the SHIPPED status comes from the stub route.
        // 312000 kopecks is the 3120 ₽ cart.
        await shop.OpenOrdersCommand.ExecuteAsync(null);
        var row = Assert.Single(shop.Orders);
        Assert.Equal(("SHIPPED", Money.RubFromKopecks(312000)), (row.Status, row.TotalFormatted));
        shop.OpenOrderCommand.Execute(row);
        var card = shop.OrderDetail!;
        Assert.Contains(card.Facts, f => f == new PurchaseMetaRow("Комментарий", "К чёрному входу"));

        // The register holds the cash; the backend's drawer of the shift is empty, so paying from
        // the till asks first.
        await stand.CashInAsync(fiscal, 312000);
        // Choosing KassaCash pays from the till. The first Receive stops at the shortage prompt
        // with no supply created, and Proceed is enabled only once a negative balance is allowed.
        card.SelectPaymentCommand.Execute(card.PaymentOptions.Single(o => o.Source == SupplyPaymentSource.KassaCash));
        await card.ReceiveCommand.ExecuteAsync(null);
        var shortage = card.CashShortage!;
        Assert.True(card.IsCashShortageVisible);
        Assert.Equal((Money.RubFromKopecks(312000), Money.RubFromKopecks(312000)), (shortage.AmountFormatted, shortage.ShortageFormatted));
        Assert.Null(card.Order.SupplyId);
        Assert.False(shortage.ProceedCommand.CanExecute(null));
        shortage.IsNegativeAllowed = true;
        await shortage.ProceedCommand.ExecuteAsync(null);

        // After Proceed the order is delivered and linked to a supply, so it can no longer be
        // received.
        Assert.False(card.IsCashShortageVisible);
        Assert.Equal("DELIVERED", card.Order.Status);
        Assert.NotNull(card.Order.SupplyId);
        Assert.False(card.CanReceive);
        await till.Shift.RefreshAsync();
        // The shift's totals record the 3120 ₽ as a cash payout.
        Assert.Equal(3120m, till.Shift.Current!.Totals.CashPayouts);
        // The cash-out runs in the background.
        for (var i = 0; i < 100 && stand.Number("exchangeBalance") != 0; i++) await Task.Delay(50);
        Assert.Equal(0L, stand.Number("exchangeBalance"));
    });

    /// <summary>
    /// Places two orders from one cart of three bags and ships only the second through the stub
    /// route. The shipped order's card must not offer a cancel, while the new one cancels through a
    /// confirmation.
    /// </summary>
    [Fact]
    public Task A_new_order_is_cancelled_from_its_card_and_a_shipped_one_offers_no_cancel() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var store = new StoreStore(new StoreApi(till.Api));
        using var shop = new StoreViewModel(store, till.Shift, till.Settings);
        var roastery = await store.CatalogAsync(Roastery);
        var beans = roastery.Categories[0].Products[0];
        foreach (var _ in Enumerable.Range(0, 3)) store.Add(beans, roastery.Supplier!);
        var kept = await store.PlaceOrderAsync(null, null, null);
        var shipped = await store.PlaceOrderAsync(null, null, null);
        using (var supplier = new HttpClient { BaseAddress = new Uri(till.Address) })
            (await supplier.PostAsync($"/stub/store/orders/{shipped.Id}/ship", null)).EnsureSuccessStatusCode();

        await shop.OpenOrdersCommand.ExecuteAsync(null);
        shop.OpenOrderCommand.Execute(shop.Orders.Single(o => o.Id == shipped.Id));
        Assert.False(shop.OrderDetail!.CanCancel);
        shop.OpenOrderCommand.Execute(shop.Orders.Single(o => o.Id == kept.Id));
        var card = shop.OrderDetail!;
        Assert.False(card.CanReceive);
        card.RequestCancelCommand.Execute(null);
        Assert.True(card.IsCancelConfirmVisible);
        // Confirming closes the card and updates the listed row. The reload from the server below
        // shows the status was stored.
        await card.ConfirmCancelCommand.ExecuteAsync(null);

        Assert.Null(shop.OrderDetail);
        Assert.Equal("CANCELLED", shop.Orders.Single(o => o.Id == kept.Id).Status);
        await store.LoadOrdersAsync();
        Assert.Equal("CANCELLED", store.Orders.Single(o => o.Id == kept.Id).Status);
    });

    /// <summary>
    /// Adding a second supplier's product replaces the farm's item, so the cart ends with one line
    /// of two bags of beans.
    /// </summary>
    [Fact]
    public Task The_cart_holds_one_supplier_and_submits_only_from_the_suppliers_minimum() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var store = new StoreStore(new StoreApi(till.Api));
        var farm = await store.CatalogAsync(Farm);
        var roastery = await store.CatalogAsync(Roastery);
        var beans = roastery.Categories[0].Products[0];

        // Another supplier's product empties the cart first.
        store.Add(farm.Categories[0].Products[0], farm.Supplier!);
        store.Add(beans, roastery.Supplier!);
        store.Add(beans, roastery.Supplier!);
        Assert.Equal((Roastery, 1, 2m), (store.CartSupplier!.Id, store.CartItemsCount, store.QtyFor(beans.Id)));

        // 2 × 1800 ₽ against the roastery's minimum of 5000 ₽.
        using var cart = new StoreCartViewModel(store, till.Address, () => { });
        // The shortfall is in kopecks: 5000 ₽ − 2 × 1800 ₽ = 1400 ₽, which is 140000.
        Assert.Equal(140000, store.MinOrderShortfall);
        Assert.True(cart.HasShortfall);
        Assert.False(cart.CanSubmit);
        // Submit runs anyway to show it places nothing: the server's order list stays empty.
        await cart.SubmitCommand.ExecuteAsync(null);
        Assert.False(cart.IsPlaced);
        await store.LoadOrdersAsync();
        Assert.Empty(store.Orders);

        // A third bag makes 5400 ₽, which is over the minimum, so the shortfall becomes null.
        cart.Lines[0].IncrementCommand.Execute(null);
        Assert.Null(store.MinOrderShortfall);
        Assert.True(cart.CanSubmit);

        // Emptied by quantity, the cart lets go of its supplier.
        for (var i = 0; i < 3; i++) cart.Lines[0].DecrementCommand.Execute(null);
        // The three decrements take the quantity from 3 to 0, which drops the line and with it the
        // cart's supplier.
        Assert.Null(store.CartSupplier);
        Assert.True(cart.IsEmpty);
    });

    /// <summary>
    /// The TestServer answers every request with a null supplier and no categories. LoadAsync must
    /// turn that answer into the unavailable error state.
    /// </summary>
    [Fact]
    public Task A_catalog_answer_without_its_supplier_shows_that_the_supplier_is_unavailable() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = _ => TestServer.Json(200, """{"supplier":null,"categories":[]}""") };
        using var catalog = new StoreCatalogViewModel(Farm, "Ферма", new StoreStore(new StoreApi(server.Client)),
            server.Settings.ApiBaseUrl, _ => { }, () => { });

        await catalog.LoadAsync();

        Assert.Equal(("Поставщик недоступен", true), (catalog.Error, catalog.ShowErrorState));
    });
}
