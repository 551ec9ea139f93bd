using System.Text.Json.Nodes;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Tests.Backend;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

/// <summary>The program's fiscal classes against the fiscal register stand-in.</summary>
public sealed class FiscalTests
{
    /// <summary>
    /// Shift id and cashier used wherever a test opens, closes or moves cash; variants are made
    /// with `with`, as in the ExpectedCash opening.
    /// </summary>
    private static readonly FiscalShiftContext Ctx = new("shift-1", "Анна");

    /// <summary>Борщ ×2 (500,00) and tea with lemon (150,00): 650,00 to pay, unless other lines are given.</summary>
    internal static FiscalSale Sale(string payKey, string method, long cashPart = 0, long? received = null,
        FiscalReceiptLine[]? lines = null)
    {
        // Amounts are in kopecks. Payable follows the lines: with custom lines it is their sum,
        // otherwise 65000, the 50000 and 15000 of the default lines.
        var input = new FiscalReceiptInput
        {
            ExternalId = "pending", LocalDate = "2026-06-01", TaxType = "GENERAL",
            DefaultVatCode = "VAT20", DefaultCommodity = "GOODS",
            Lines = lines ??
            [
                new FiscalReceiptLine { Name = "Борщ", Quantity = 2, Total = 50000 },
                new FiscalReceiptLine { Name = "Чай", Modifiers = ["лимон"], Quantity = 1, Total = 15000 },
            ],
            Payable = lines?.Sum(l => l.Total) ?? 65000, Method = method, CashPart = cashPart, Received = received,
        };
        // One VAT rate is passed, under the same code as DefaultVatCode, so every default line
        // resolves to it.
        var receipt = FiscalReceiptBuilder.Build(input, [new FiscalVatRate("VAT20", 2000, "2020-01-01", null)]);
        // The cast throws if the builder returns any outcome other than a receipt, so bad input
        // fails inside the helper rather than later in a test.
        return new FiscalSale { PayKey = payKey, Receipt = (FiscalReceiptOutcome.Receipt)receipt, Cashier = "Анна" };
    }

    // ---------------------------------------------------------------- sales

    [Theory]
    [InlineData("cash", 0L, 70000L, 65000L, 0L, 5000L)]
    [InlineData("card", 0L, null, 0L, 65000L, 0L)]
    [InlineData("mixed", 20000L, null, 20000L, 45000L, 0L)]
    public async Task A_sale_is_registered_with_the_cash_and_non_cash_parts_of_its_payment(
        string method, long cashPart, long? received, long cash, long nonCash, long change)
    {
        // Rows trace the split of 65000: cash with 70000 received gives 5000 change; card puts all
        // 65000 in non-cash; mixed with a 20000 cash part leaves 45000 non-cash.
        await using var stand = await FiscalStand.StartAsync();

        // No shift is open yet: the sale opens it and prints under a new key.
        var outcome = await stand.Services.Sales.RunAsync(Sale("order-1", method, cashPart, received));

        var pay = Assert.IsType<FiscalSaleOutcome.Fiscalized>(outcome).Data;
        Assert.Equal((65000L, cash, nonCash, change), (pay.ReceiptSum, pay.Cash, pay.NonCash, pay.Change));
        // The body sent to the register carries the same cash and non-cash split, and the change
        // is not sent.
        Assert.Equal((cash, nonCash), (pay.Request!["receiptCash"]!.GetValue<long>(), pay.Request!["receiptNonCash"]!.GetValue<long>()));
        // The drawer grows only by the cash part, so the cash row leaves 65000 in it, not the
        // 70000 received.
        Assert.Equal((1L, cash), (stand.Number("receiptNumber"), stand.Number("exchangeBalance")));
    }

    [Fact]
    public async Task Paying_the_same_order_again_reuses_its_receipt()
    {
        await using var stand = await FiscalStand.StartAsync();
        var first = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await stand.Services.Sales.RunAsync(Sale("order-2", "card")));

        // Same PayKey as the first call: the second call must come back Reused with the first
        // ExternalId.
        var again = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await stand.Services.Sales.RunAsync(Sale("order-2", "card")));

        Assert.Equal((first.ExternalId, false, true), (again.ExternalId, first.Reused, again.Reused));
        // Receipt number still 1 shows the register printed only once.
        Assert.Equal(1L, stand.Number("receiptNumber"));
    }

    [Fact]
    public async Task A_receipt_whose_reply_is_lost_is_found_by_its_external_id_and_not_printed_twice()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);
        // The register handles the next formReceipt but its answer never reaches the client, which
        // then has to find the receipt on the register.
        stand.Server.DropNextReply("formReceipt");

        var outcome = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await stand.Services.Sales.RunAsync(Sale("order-3", "cash")));

        Assert.Equal(1L, stand.Number("receiptNumber"));
        // The journal entry under the found ExternalId is closed as Done, and the fiscal document
        // number comes from the register's latest document.
        Assert.Equal(FiscalIntent.Done, stand.Services.Journal.Get(outcome.ExternalId)!.State);
        Assert.Equal(outcome.Data.FdNumber, stand.Number("fdNumber"));
    }

    [Fact]
    public async Task A_receipt_the_register_refuses_stops_the_sale_unless_the_card_is_charged()
    {
        await using var stand = await FiscalStand.StartAsync();
        // The receipt record is copied with `with`, so only its body's tax type differs from a
        // normal cash sale, and the register rejects it as INVALID_DOC.
        var sale = Sale("order-4", "cash") with { Receipt = Sale("x", "cash").Receipt! with { Body = WithTax("NOT_A_TAX") } };

        var stopped = Assert.IsType<FiscalSaleOutcome.Stopped>(await stand.Services.Sales.RunAsync(sale));
        // The same refused sale with CardCharged set ends as Skipped, not Stopped.
        var skipped = Assert.IsType<FiscalSaleOutcome.Skipped>(await stand.Services.Sales.RunAsync(sale with { CardCharged = true }));

        Assert.Equal((FiscalProblemKind.Rejected, "INVALID_DOC", false), (stopped.Problem.Kind, stopped.Problem.Rc, stopped.Problem.Retryable));
        Assert.Equal(("skipped", "INVALID_DOC"), (skipped.Data.Status, skipped.Data.Rc));
        Assert.Equal(0L, stand.Number("receiptNumber"));
        // The rejection also lands in the register's custom log, and its first entry carries the
        // rc.
        Assert.Contains("отклонён, rc=INVALID_DOC", stand.State["customLog"]!.AsArray()[0]!.GetValue<string>());

        static JsonObject WithTax(string taxType)
        {
            // DeepClone leaves the built receipt's body untouched; only the copy gets the bad tax
            // type.
            var body = (JsonObject)Sale("x", "cash").Receipt!.Body.DeepClone();
            body["taxType"] = taxType;
            return body;
        }
    }

    [Fact]
    public async Task A_sale_with_no_register_set_up_is_stopped_with_the_settings_hint()
    {
        await using var stand = await FiscalStand.StartAsync();
        // Clearing the saved device profile leaves the services with no register to reach.
        stand.Services.Device.Clear();

        var stopped = Assert.IsType<FiscalSaleOutcome.Stopped>(await stand.Services.Sales.RunAsync(Sale("order-5", "cash")));

        Assert.Equal((FiscalSaleStep.RcNoDevice, FiscalSaleStep.MessageNoDevice), (stopped.Problem.Rc, stopped.Problem.Message));
    }

    // ---------------------------------------------------------------- shift

    [Fact]
    public async Task A_shift_opens_with_its_change_and_closes_with_the_z_report()
    {
        await using var stand = await FiscalStand.StartAsync();

        // An ExpectedCash of 10000 makes the opening also deposit it, reported as cash
        // Done(10000).
        var opened = Assert.IsType<FiscalShiftOutcome.Opened>(
            await stand.Services.Shifts.OpenForShiftAsync(Ctx with { ExpectedCash = 10000 }));
        await stand.Services.Sales.RunAsync(Sale("order-6", "cash"));
        await stand.Services.Sales.RunAsync(Sale("order-7", "card"));
        var closed = Assert.IsType<FiscalShiftOutcome.Closed>(await stand.Services.Shifts.CloseAsync(Ctx));

        Assert.Equal((true, (FiscalCashOutcome)new FiscalCashOutcome.Done(10000)), (opened.ByUs, opened.Cash));
        Assert.True(closed.ByUs);
        // 130000 is the two 65000 sales, cash and card counted together.
        Assert.Equal(new FiscalReportSummary(1, 2, 2, 130000, 0, 0), closed.Report);
        Assert.False(stand.State["shiftStatus"]!.GetValue<bool>());
        Assert.Equal(1L, stand.Number("zReports"));
    }

    [Fact]
    public async Task A_close_whose_reply_is_lost_still_gives_the_z_report_from_the_register()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);
        await stand.Services.Sales.RunAsync(Sale("order-10", "cash"));
        // The register closes the shift but its reply is lost; the report still has to come back
        // from the register.
        stand.Server.DropNextReply("closeShift");

        var closed = Assert.IsType<FiscalShiftOutcome.Closed>(await stand.Services.Shifts.CloseAsync(Ctx));

        Assert.Equal(new FiscalReportSummary(1, 1, 1, 65000, 0, 0), closed.Report);
        // One z report shows the shift was not closed a second time.
        Assert.Equal(1L, stand.Number("zReports"));
    }

    [Fact]
    public async Task Opening_an_open_shift_asks_first_and_restart_closes_it_before_a_new_one()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);

        // By default a second open on an open shift only reports AlreadyOpen.
        var asked = await stand.Services.Shifts.OpenForShiftAsync(Ctx);
        // Keep returns Opened with ByUs false, and no cash is moved.
        var kept = await stand.Services.Shifts.OpenForShiftAsync(Ctx, FiscalIfOpen.Keep);
        var restarted = await stand.Services.Shifts.OpenForShiftAsync(Ctx, FiscalIfOpen.Restart);

        Assert.IsType<FiscalShiftOutcome.AlreadyOpen>(asked);
        Assert.Equal(new FiscalShiftOutcome.Opened(false, new FiscalCashOutcome.NotNeeded()), kept);
        Assert.True(Assert.IsType<FiscalShiftOutcome.Opened>(restarted).ByUs);
        // Restart closed the first shift (one z report) and opened shift 2.
        Assert.Equal((2L, 1L), (stand.Number("shiftNumber"), stand.Number("zReports")));
    }

    [Fact]
    public async Task The_x_report_counts_the_shift_so_far()
    {
        await using var stand = await FiscalStand.StartAsync();
        // No shift is opened first: the sale opens it, and the X report then counts it.
        await stand.Services.Sales.RunAsync(Sale("order-8", "mixed", cashPart: 5000));

        var report = Assert.IsType<FiscalReportOutcome<FiscalReportSummary>.Ok>(await stand.Services.Shifts.XReportAsync());

        Assert.Equal(new FiscalReportSummary(1, 1, 1, 65000, 0, 0), report.Data);
    }

    // ----------------------------------------------------------------- cash

    [Fact]
    public async Task Cash_in_and_out_change_the_drawer()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);

        var added = await stand.Services.Shifts.AddCashAsync(30000, Ctx, "Размен");
        var removed = await stand.Services.Shifts.RemoveCashAsync(12000, Ctx, "Инкассация");
        // print: false reads the cash report without printing it.
        var report = Assert.IsType<FiscalReportOutcome<FiscalCashReport>.Ok>(await stand.Services.Shifts.CashReportAsync(print: false));

        Assert.Equal(new FiscalCashOutcome.Done(30000), added);
        Assert.Equal(new FiscalCashOutcome.Done(12000), removed);
        // 30000 in less 12000 out leaves 18000, and the operations are listed in the order they
        // were made.
        Assert.Equal(18000, report.Data.TotalCash);
        Assert.Equal(["MANUAL_ADD", "MANUAL_SUB"], report.Data.Operations.Select(o => o.Kind));
    }

    [Fact]
    public async Task Removing_more_than_the_drawer_holds_is_refused_and_not_offered_again()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);

        // The shift is fresh, so the drawer holds 0 and any removal goes negative.
        var refused = await stand.Services.Shifts.RemoveCashAsync(5000, Ctx, "Инкассация");

        Assert.Equal(new FiscalCashOutcome.Failed(5000, FiscalShiftService.MessageBalance, "BALANCE_IS_NEGATIVE"), refused);
        // The refusal leaves nothing in the journal that RemovalsDue would offer for a new try.
        Assert.Empty(FiscalShiftService.RemovalsDue(stand.Services.Journal.Attention(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    [Fact]
    public async Task A_cash_deposit_whose_reply_is_lost_is_confirmed_from_the_cash_report_not_sent_twice()
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);
        // The register takes the deposit but its reply is lost.
        stand.Server.DropNextReply("addCash");

        var added = await stand.Services.Shifts.AddCashAsync(30000, Ctx, "Размен");

        Assert.Equal(new FiscalCashOutcome.Done(30000), added);
        // A balance of 30000 and a single operation show the deposit was confirmed and not sent
        // again.
        Assert.Equal((30000L, 1), (stand.Number("exchangeBalance"), stand.State["operations"]!.AsArray().Count));
    }

    // -------------------------------------------------------------- refunds

    [Theory]
    [InlineData(false)]
    // The drawer can't cover it: the task goes back to the queue, and adding the cash refunds it.
    [InlineData(true)]
    public Task A_refund_task_from_the_backend_is_claimed_printed_and_leaves_the_queue(bool drawerEmptied) => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // The stand's services reach the till backend through FiscalApi, and that is where the
        // refund task comes from.
        await using var stand = await FiscalStand.StartAsync(new FiscalApi(till.Api));
        var (order, total) = await RefundOfACashSaleAsync(till, stand);

        // RefreshAsync pulls the backend's refund tasks; the one refund gives exactly one.
        await stand.Services.Refunds.RefreshAsync();
        var task = Assert.Single(stand.Services.Refunds.Tasks);
        if (drawerEmptied)
        {
            // Taking the sale's cash back out empties the drawer, so a cash refund falls short by
            // the whole total.
            Assert.IsType<FiscalCashOutcome.Done>(await stand.Services.Shifts.RemoveCashAsync(total, Ctx, "Инкассация"));
            var shortfall = Assert.IsType<FiscalRefundOutcome.NotEnoughCash>(await stand.Services.Refunds.RefundAsync(task.Id, Ctx));
            Assert.Equal(total, shortfall.Shortfall);
            // The short refund keeps its task in the queue.
            Assert.Single(stand.Services.Refunds.Tasks);
        }
        // AddCashAndRefundAsync first deposits the shortfall, then refunds.
        var refund = drawerEmptied
            ? await stand.Services.Refunds.AddCashAndRefundAsync(task.Id, total, Ctx)
            : await stand.Services.Refunds.RefundAsync(task.Id, Ctx);

        Assert.Equal(new FiscalRefundOutcome.Done(stand.Number("fdNumber"), false), refund);
        Assert.Empty(stand.Services.Refunds.Tasks);
        // The task has also left the backend's queue, not just the local list.
        Assert.Empty((await new FiscalApi(till.Api).TasksAsync()).Results);
        // The drawer ends at 0 either way: +total from the sale and -total for the refund, plus a
        // removal and a deposit that cancel out in the emptied case.
        Assert.Equal(0L, stand.Number("exchangeBalance"));
        await till.Shift.RefreshAsync();
        Assert.Equal(order.Total, till.Shift.Current!.Totals.CashRefunds);
        var refunded = await new OrdersApi(till.Api).GetAsync(order.Id);
        // The backend shows the order cancelled and its only payment refunded.
        Assert.Equal(("Отменён", "Возврат"), (OrderStatuses.BadgeTitle(refunded.Status), PaymentMethods.StatusTitle(Assert.Single(refunded.Payments!).Status)));
    });

    /// <summary>
    /// A cash sale of one dish in an open shift, fiscalized at the register and paid on the server,
    /// and the administrator's refund of it at the backend: the order and its total in kopecks.
    /// </summary>
    internal static async Task<(OrderDto Order, long Total)> RefundOfACashSaleAsync(Till till, FiscalStand stand)
    {
        // The till shift opens with 0 cash, so the drawer holds only this sale.
        await till.Shift.OpenAsync("Анна", 0m, null);
        var order = await till.Tables.UpsertOrderAsync("tbl-1", new UpsertTableOrderRequestDto
        {
            Items = [new UpsertTableOrderItemDto { DishId = "dish-syrniki", Quantity = 1 }],
            OrderType = "hall", ClientRequestId = "local-r", ClientCreatedAt = DateTimeOffset.UtcNow.ToString("o"),
        }, default, "key-r");
        // Minor turns the order's decimal total into kopecks for the receipt line.
        var total = FiscalReceiptBuilder.Minor(order.Total);
        // A single receipt line matching the order's only dish and total.
        var sale = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await stand.Services.Sales.RunAsync(Sale("pay-r", "cash",
            lines: [new FiscalReceiptLine { Name = order.Items[0].Name, Quantity = 1, Total = total, VatCode = "VAT20" }])));
        // The payment carries the fiscal data and goes to the server when the outbox is flushed.
        till.Outbox.Enqueue(new OutboxOperation
        {
            Kind = OutboxKind.PayOrder, TableId = "tbl-1", OrderServerId = order.Id,
            Pay = new PayOrderRequestDto { PaymentMethod = "cash", Amount = order.Total, ClientRequestId = "pay-r", Fiscal = sale.Data },
        });
        await till.Outbox.FlushAsync();
        // Marked only after the flush has put the payment on the server.
        stand.Services.Sales.MarkPaymentRecorded(sale.ExternalId);
        using var admin = new HttpClient { BaseAddress = new Uri(till.Address) };
        (await admin.PostAsync($"/stub/orders/{order.Id}/refund", null)).EnsureSuccessStatusCode();
        return (order, total);
    }

    // ------------------------------------------------------------- recovery

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_sale_journaled_before_a_crash_is_recovered_after_restart_not_repeated(bool reachedRegister)
    {
        await using var stand = await FiscalStand.StartAsync();
        await stand.Services.Shifts.OpenForShiftAsync(Ctx);
        var sale = Sale("order-9", "cash");
        // What the sale step does before the register's reply: the intent on disk, then the body sent.
        var externalId = Guid.NewGuid().ToString();
        // Mirrors the sale step: a copy of the body gets a fresh externalId, which is journaled in
        // Sending state before anything is sent.
        var body = (JsonObject)sale.Receipt!.Body.DeepClone();
        body["externalId"] = externalId;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        stand.Services.Journal.Put(new FiscalIntent
        {
            ExternalId = externalId, Kind = FiscalIntent.KindReceipt, OrderKey = sale.PayKey,
            RequestJson = body.ToJsonString(), Fingerprint = sale.Receipt.Fingerprint, State = FiscalIntent.Sending,
            ReceiptSum = sale.Receipt.ReceiptSum, CreatedAt = now, UpdatedAt = now,
        });
        // When reachedRegister is true, the body is printed through the driver directly, so the
        // register already has the receipt that the journal never saw finished.
        if (reachedRegister)
            Assert.True((await stand.Services.Registrar.Driver()!.ReceiptAsync(body)).IsSuccess);

        // Restart builds new services over the same journal and device files, as after a crash.
        var restarted = stand.Restart();
        var outcome = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await restarted.Sales.RunAsync(sale));

        // The journaled externalId is kept either way; Reused is true only when the register
        // already held the receipt.
        Assert.Equal((externalId, reachedRegister), (outcome.ExternalId, outcome.Reused));
        Assert.Equal(1L, stand.Number("receiptNumber"));
        // A second Restart reads the journal back from disk, so Done must have been written, not
        // just held in memory.
        Assert.Equal(FiscalIntent.Done, stand.Restart().Journal.Get(externalId)!.State);
    }
}
