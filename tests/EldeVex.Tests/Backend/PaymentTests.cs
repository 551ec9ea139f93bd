/*
 * Pays table 1 through PaymentViewModel built as in the shell, against the backend that Till
 * starts, a fiscal register (FiscalStand), a card terminal (DcTerminal) and a raw printer.
 * StartAsync opens a shift with a 3000 float, loads the menu, config and payment methods, and
 * starts the terminal and printer. It sends a 930 order and then opens the payment screen, with or
 * without a FiscalCheckout. The tests check what the server order, the shift totals, the
 * register's counters and the printer jobs end up holding after cash, card, split, declined,
 * changed-order, offline and interrupted payments. DisposeAsync stops everything the test started.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;
using EldeVex.Features.Hall;
using EldeVex.Features.Payment;
using EldeVex.Stubs.CardTerminal;
using EldeVex.Stubs.Printer;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>
/// Paying a table through PaymentViewModel as the shell builds it, against the backend, fiscal
/// register, card terminal and printer stand-ins.
/// </summary>
public sealed class PaymentTests : IAsyncLifetime
{
    /// <summary>
    /// Cancelling this token stops the printer loop and the terminal listener; DisposeAsync does
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Each test instance gets its own job folder, so printed files from other tests are never
    /// counted.
    /// </summary>
    private readonly string _jobs = Directory.CreateTempSubdirectory("eldevex-pay-print-").FullName;
    private Till _till = null!;
    private FiscalStand? _fiscal;
    private TableOrderStore _orders = null!;
    private PaymentSettingsStore _methods = null!;
    private AcquiringSettingsDto _terminal = null!;

    /// <summary>Table 1 with сырники ×2 (780) and espresso (150), sent to the server: 930 to pay.</summary>
    private readonly TableViewModel _table = new(Guid.NewGuid(), 1, TableZone.Hall, 0, 0, serverId: "tbl-1");

    /// <summary>
    /// Setup is done here rather than in InitializeAsync so that each test can choose whether a
    /// fiscal register takes part.
    /// </summary>
    private async Task<PaymentViewModel> StartAsync(bool fiscal = true)
    {
        _till = await Till.StartAsync();
        await _till.Shift.OpenAsync("Ирина", 3000m, null);
        await _till.Menu.EnsureLoadedAsync();
        await _till.Config.RefreshAsync();
        _methods = new PaymentSettingsStore(new PaymentSettingsApi(_till.Api), _till.Settings, _till.Cache, _till.Net);
        await _methods.RefreshAsync();
        _terminal = StartTerminal();
        var printers = new PrinterProfileStore(path: null);
        var port = TestServer.FreePort();
        _ = new RawPrinter(new PrinterOptions(IPAddress.Loopback, port, _jobs)).RunAsync(_stop.Token);
        printers.Upsert(new PrinterProfile { Name = "Касса", Host = "127.0.0.1", Port = port, PrintOnPayment = true, OpenCashDrawer = true });
        var print = new PrintService(printers, () => new ReceiptContext("Берёзка", "Ирина", "₽"));
        _orders = new TableOrderStore(_till.Tables, _till.Orders, new ItemChangeLog(), _till.Cache, _till.Outbox, _till.Net, print);
        // A queued payment is added to the local shift at once. That is why the offline test sees
        // shift cash before the server has the payment.
        _orders.PaymentQueued += (_, paid) => _till.Shift.ApplyLocalPayment(paid);
        _orders.AddDish(_table, _till.Menu.DishById("dish-syrniki")!);
        _orders.AddDish(_table, _till.Menu.DishById("dish-syrniki")!);
        _orders.AddDish(_table, _till.Menu.DishById("dish-espresso")!);
        _orders.CommitDraft(_table);
        // The order must reach the server before payment; a non-null error would leave the payment
        // nothing to pay.
        Assert.Null((await _orders.FlushAsync(_table)).Error);
        FiscalCheckout? checkout = null;
        if (fiscal)
        {
            // Without the register, checkout stays null and the payment view model pays with no
            // fiscal receipt.
            _fiscal = await FiscalStand.StartAsync(new FiscalApi(_till.Api));
            checkout = new FiscalCheckout(_till.Config, _till.Menu, _till.Shift, _fiscal.Services);
        }
        return await OpenAsync(checkout);
    }

    private async Task<PaymentViewModel> OpenAsync(FiscalCheckout? checkout)
    {
        var payment = new PaymentViewModel(_orders, _methods, _table, 15, _terminal, checkout);
        await payment.ActivateAsync();
        return payment;
    }

    /// <summary>The card terminal stand-in on a free loopback port, as the acquiring tests start it.</summary>
    private AcquiringSettingsDto StartTerminal()
    {
        // Registers the code-page encodings, which .NET Core does not provide by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint
        // below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Stopping the listener on cancel makes the pending accept fail, which ends the background
        // accept loop.
        _stop.Token.Register(listener.Stop);
        var stand = new DcTerminal("00012345", TimeSpan.Zero);
        // Each accepted client is served without waiting, so several connections can be handled at
        // once.
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
                _ = new DcConnection(await listener.AcceptTcpClientAsync(), stand).ServeAsync();
        });
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return new AcquiringSettingsDto { Provider = "inpas", ServiceUrl = $"http://127.0.0.1:{port}/", TimeoutSec = 5 };
    }

    private static void Select(PaymentViewModel payment, PaymentMethod method)
        => payment.SelectMethodCommand.Execute(payment.MethodOptions.Single(o => o.Method == method));

    private static void Split(PaymentViewModel payment, string cash, string card)
    {
        // Amounts are text, as typed; the tests use both comma and dot decimals.
        payment.SplitLines.Single(l => l.Method == PaymentMethod.Cash).AmountText = cash;
        payment.SplitLines.Single(l => l.Method == PaymentMethod.Card).AmountText = card;
    }

    private async Task<OrderDto> PaidOrderAsync(PaymentResult paid)
    {
        // A paid table has no current order left, and the paid order itself must report IsPaid.
        Assert.Null(await _till.Tables.CurrentOrderAsync("tbl-1"));
        var order = await _till.Orders.GetAsync(paid.OrderId);
        Assert.True(order.IsPaid);
        return order;
    }

    /// <summary>
    /// Reads a named counter from the fiscal register, for example the receipt number or the cash
    /// balance.
    /// </summary>
    private long Receipt(string field) => _fiscal!.Number(field);

    [Fact]
    public Task Cash_with_a_discount_and_change_is_paid_with_a_fiscal_receipt_and_the_drawer_opens() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync();
        PaymentResult? closed = null;
        payment.Closed += (_, result) => closed = result;

        payment.SelectChipCommand.Execute(payment.DiscountChips.Single(c => c.Percent == 10));
        payment.CashReceivedText = "1000";
        // 930 less 10% (93) is 837 to pay; 1000 received gives 163 change.
        Assert.Equal((930m, 93m, 837m, 163m), (payment.Subtotal, payment.DiscountAmount, payment.PayableTotal, payment.Change));
        await payment.PayCommand.ExecuteAsync(null);

        Assert.Null(payment.Error);
        Assert.Equal(payment.Receipt, closed);
        Assert.Equal((PaymentMethod.Cash, 837m, false), (closed!.Method, closed.Total, closed.Queued));
        var order = await PaidOrderAsync(closed);
        Assert.Equal(("cash", 837m), (order.Payments![0].Method, order.Payments[0].Amount));
        // The register's cash balance appears to be kept in kopecks: the 3000 float is 300000 and
        // the 837 cash sale adds 83700. This is the first receipt.
        Assert.Equal((1L, 300000L + 83700L), (Receipt("receiptNumber"), Receipt("exchangeBalance")));
        await _till.Shift.RefreshAsync();
        Assert.Equal(837m, _till.Shift.Current!.Totals.Cash);
        Assert.True(_orders.IsEmpty(_table));
        // The drawer kick is printed in the background, so the test polls the job folder for up to
        // 10 seconds.
        for (var waited = 0; Directory.GetFiles(_jobs).Length == 0; waited += 50)
        {
            Assert.True(waited < 10_000, "the printer stand-in got no drawer kick");
            await Task.Delay(50);
        }
        // ESC p is the ESC/POS pulse that opens the cash drawer.
        Assert.Contains("\u001Bp", Encoding.Latin1.GetString(File.ReadAllBytes(Directory.GetFiles(_jobs)[0])));
    });

    [Fact]
    public Task A_card_paid_on_the_terminal_is_registered_as_non_cash() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync();
        Select(payment, PaymentMethod.Card);

        await payment.PayCommand.ExecuteAsync(null);

        Assert.Null(payment.Error);
        var order = await PaidOrderAsync(payment.Receipt!);
        Assert.Equal(("card", 930m), (order.Payments![0].Method, order.Payments[0].Amount));
        // A card sale raises the receipt count but leaves the register's cash balance at the
        // 300000 float.
        Assert.Equal((1L, 300000L), (Receipt("receiptNumber"), Receipt("exchangeBalance")));
        await _till.Shift.RefreshAsync();
        Assert.Equal(930m, _till.Shift.Current!.Totals.Card);
    });

    [Fact]
    public Task A_charged_card_whose_receipt_the_register_leaves_unknown_is_recorded_and_leaves_no_pending_receipt() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync();
        Select(payment, PaymentMethod.Card);
        // Dropping both replies leaves the till unsure whether the receipt was formed; the card
        // payment must still be recorded on the server.
        _fiscal!.Server.DropNextReply("formReceipt");
        _fiscal.Server.DropNextReply("getFDByExternalID");

        await payment.PayCommand.ExecuteAsync(null);

        await PaidOrderAsync(payment.Receipt!);
        Assert.Equal(1L, Receipt("receiptNumber"));
        // The next start asks the register and finds the receipt printed.
        var restarted = new FiscalCheckout(_till.Config, _till.Menu, _till.Shift, _fiscal.Restart(new FiscalApi(_till.Api)));
        await restarted.OnStartAsync();
        Assert.Null(restarted.PendingFor(TableOrderStore.KeyOf(_table)));
    });

    [Fact]
    public Task A_declined_card_leaves_the_order_unpaid_and_a_mixed_split_then_pays_it() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync();
        Select(payment, PaymentMethod.Mixed);
        // 199.01 + 730.99 = 930; the card part is declined, so neither the order nor the register
        // changes.
        Split(payment, "199,01", "730,99");

        await payment.PayCommand.ExecuteAsync(null);

        Assert.Null(payment.Receipt);
        Assert.Contains("ОТКАЗАНО (код 05)", payment.Error);
        Assert.False((await _till.Tables.CurrentOrderAsync("tbl-1"))!.IsPaid);
        Assert.Equal(0L, Receipt("receiptNumber"));
        // Another method drops the card's refusal.
        Select(payment, PaymentMethod.Cash);
        Assert.Null(payment.Error);
        Select(payment, PaymentMethod.Mixed);

        // 200 + 730 = 930 is approved; the register's cash balance grows only by the 200 cash
        // part, which is 20000.
        Split(payment, "200", "730");
        await payment.PayCommand.ExecuteAsync(null);

        Assert.Null(payment.Error);
        var order = await PaidOrderAsync(payment.Receipt!);
        Assert.Equal([("cash", 200m), ("card", 730m)], order.Payments!.Select(p => (p.Method, p.Amount)));
        Assert.Equal((1L, 300000L + 20000L), (Receipt("receiptNumber"), Receipt("exchangeBalance")));
    });

    [Fact]
    public Task A_receipt_printed_but_not_recorded_is_offered_again_with_its_pay_and_not_printed_twice() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync();
        // Closing the shift first lets the register print the receipt while recording the payment
        // fails.
        await _till.Shift.CloseAsync(3000m, null);
        payment.SelectChipCommand.Execute(payment.DiscountChips.Single(c => c.Percent == 10));
        payment.CashReceivedText = "1000";

        await payment.PayCommand.ExecuteAsync(null);

        Assert.StartsWith("Чек на ФР уже пробит", payment.Error);
        await _till.Shift.OpenAsync("Ирина", 3000m, null);
        // A new payment screen over the same register services finds that receipt pending, for the
        // same sum.
        var again = await OpenAsync(new FiscalCheckout(_till.Config, _till.Menu, _till.Shift, _fiscal!.Services));
        Assert.True(again.Pending!.SameSum);
        // The discount comes back; with an interactive card terminal the method and cash are chosen anew.
        Assert.Equal((10, 0m), (again.DiscountPercent, again.CashReceived));
        again.CashReceivedText = "1000";
        await again.PayCommand.ExecuteAsync(null);
        Assert.Equal(837m, (await PaidOrderAsync(again.Receipt!)).Payments![0].Amount);
        // Paying again records 837 without printing a second receipt, so the receipt count stays
        // 1.
        Assert.Equal(1L, Receipt("receiptNumber"));
    });

    [Fact]
    public Task Discount_and_split_arithmetic_decide_what_can_be_paid() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync(fiscal: false);

        // 15% of 930 is 139.50, leaving 790.50 to pay. The cash chips start at that exact sum and
        // then offer 800, 1000 and 5000.
        Assert.Equal([0, 5, 10, 15], payment.DiscountChips.Select(c => c.Percent));
        payment.SelectChipCommand.Execute(payment.DiscountChips[^1]);
        Assert.Equal((139.50m, 790.50m), (payment.DiscountAmount, payment.PayableTotal));
        Assert.Equal([790.50m, 800m, 1000m, 5000m], payment.CashChips.Select(c => c.Amount));
        payment.CashReceivedText = "700";
        Assert.False(payment.CanPay);
        payment.SelectChipCommand.Execute(payment.CashChips[1]);
        // The 800 chip covers 790.50 with 9.50 change; 700 did not.
        Assert.Equal((true, 9.50m), (payment.CanPay, payment.Change));

        Select(payment, PaymentMethod.Mixed);
        Split(payment, "500", "");
        // 500 of 790.50 leaves 290.50 to split. 500 + 300 overshoots by 9.50, which is reported as
        // a problem. 500 + 290.50 balances, and both methods then appear as receipt parts.
        Assert.Equal((290.50m, false), (payment.SplitRemaining, payment.CanPay));
        Split(payment, "500", "300");
        Assert.Equal((-9.50m, false, false), (payment.SplitRemaining, payment.CanPay, payment.HasSplitRemaining));
        Assert.StartsWith("Части больше суммы к оплате на 9", payment.ProblemText);
        Split(payment, "500", "290,50");
        Assert.Equal((true, null), (payment.CanPay, payment.ProblemText));
        Assert.Equal(["Наличные", "Карта"], payment.ReceiptParts.Select(p => p.Title));
    });

    [Fact]
    public Task An_order_changed_on_the_server_is_shown_afresh_and_paid_at_its_new_total() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync(fiscal: false);
        using var http = new HttpClient { BaseAddress = new Uri(_till.Address) };
        (await http.PostAsJsonAsync("/stub/tables/tbl-1/waiter-ticket",
            new { waiter_name = "Саша", items = new[] { new { dish_id = "dish-espresso", quantity = 1 } } })).EnsureSuccessStatusCode();

        await payment.PayCommand.ExecuteAsync(null);

        // The first attempt is refused and the screen is reloaded at 1080; the second pays that
        // new total.
        Assert.Null(payment.Receipt);
        Assert.StartsWith("Заказ изменился", payment.Error);
        Assert.Equal(1080m, payment.Subtotal);
        await payment.PayCommand.ExecuteAsync(null);
        Assert.Equal(1080m, (await PaidOrderAsync(payment.Receipt!)).Payments![0].Amount);
    });

    [Fact]
    public Task A_payment_taken_offline_is_queued_and_reaches_the_server_once() => UiSession.RunAsync(async () =>
    {
        var payment = await StartAsync(fiscal: false);
        _till.Settings.ApiBaseUrl = Till.DeadAddress();
        // The outbox is flushed while the address is unreachable, and the payment is then taken
        // with no server.
        await _till.Outbox.FlushAsync();

        await payment.PayCommand.ExecuteAsync(null);

        // The payment is queued, the table is freed, and the shift shows 930 cash locally through
        // the PaymentQueued handler.
        Assert.True(payment.Receipt!.Queued);
        Assert.False(_table.IsOccupied);
        Assert.Equal(930m, _till.Shift.Current!.Totals.Cash);
        _till.Settings.ApiBaseUrl = _till.Address;
        // Two flushes after reconnecting still leave a single payment on the server. The server's
        // shift shows 930 and one order, not twice that.
        await _till.Outbox.FlushAsync();
        await _till.Outbox.FlushAsync();
        Assert.False(_till.Outbox.HasPending);
        var order = await PaidOrderAsync(payment.Receipt);
        Assert.Single(order.Payments!);
        await _till.Shift.RefreshAsync();
        Assert.Equal((930m, 1), (_till.Shift.Current!.Totals.Cash, _till.Shift.Current.Totals.Orders));
    });

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Teardown runs in the UI session. The job folder is removed last, and an IOException there is
    /// ignored.
    /// </summary>
    public Task DisposeAsync() => UiSession.RunAsync(async () =>
    {
        _stop.Cancel();
        if (_fiscal is not null) await _fiscal.DisposeAsync();
        if (_till is not null) await _till.DisposeAsync();
        try { Directory.Delete(_jobs, recursive: true); } catch (IOException) { }
    });
}
