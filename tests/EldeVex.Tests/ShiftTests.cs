/*
 * Drives the Shift tab's view model against a test backend (Till) and a fiscal register stand
 * (FiscalStand), both started fresh for each test by Tab.StartAsync and disposed when it ends.
 * Tests open the shift through OpenAsync, sell through CashSaleAsync and close through CloseAsync,
 * then compare three views of the shift: the view model, the till's own shift store and the
 * register's state. A sale is first fiscalized on the register and only then, if paid, sent to the
 * server as a PayOrder outbox operation. The last two tests put real views in a headless window to
 * check the opening-balance dialog and keyboard input into bound text boxes.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Printing;
using EldeVex.Features.Settings.Printing;
using EldeVex.Features.Shift;
using EldeVex.Tests.Backend;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

/// <summary>The Shift tab against the backend and fiscal register stand-ins.</summary>
public sealed class ShiftTests
{
    /// <summary>
    /// The tab as ShellViewModel.cs joins it (the checkout and ShiftFiscal over the till's stores and
    /// the register), with both stand-ins; disposing stops them.
    /// </summary>
    private sealed class Tab : IAsyncDisposable
    {
        public required Till Till { get; init; }
        public required FiscalStand Stand { get; init; }
        public required ShiftViewModel Shift { get; init; }

        /// <summary>
        /// The steps run in a fixed order: the till starts (seed can take rights away), the
        /// register stand starts over the till's API, the config is refreshed, the fiscal link is
        /// built on the stand, and then the view model is built. The final RefreshCommand means the
        /// tab has already read the shift and the rights before a test acts, which the
        /// missing-right test relies on.
        /// </summary>
        public static async Task<Tab> StartAsync(string? seed = null)
        {
            var till = await Till.StartAsync(seed: seed);
            var stand = await FiscalStand.StartAsync(new FiscalApi(till.Api));
            await till.Config.RefreshAsync();
            var fiscal = till.FiscalOn(stand);
            var tab = new Tab { Till = till, Stand = stand, Shift = new ShiftViewModel(till.Shift, till.Settings, () => till.Config.RefreshAsync(), fiscal) };
            await tab.Shift.RefreshCommand.ExecuteAsync(null);
            return tab;
        }

        /// <summary>
        /// While the shift is closed, the primary action opens it. The cash is typed text in
        /// rubles: "1000" reaches the register as an exchangeBalance of 100000.
        /// </summary>
        public async Task OpenAsync(string cashier, string openingCash)
        {
            Shift.CashierName = cashier;
            Shift.OpeningCashText = openingCash;
            await Shift.PrimaryActionCommand.ExecuteAsync(null);
        }

        /// <summary>«Закрыть смену», then the confirmation's «Закрыть смену».</summary>
        public async Task CloseAsync()
        {
            // On an open shift, the first primary action only shows the confirmation
            // (IsCloseConfirmVisible), and CloseShiftCommand carries it out. Either step may stop
            // instead at the unpaid-receipt question or the register-problem question.
            await Shift.PrimaryActionCommand.ExecuteAsync(null);
            await Shift.CloseShiftCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// The register's own shift flag, read from the stand's state. It can differ from the
        /// till's shift store, for example after closing without the register.
        /// </summary>
        public bool RegisterShiftOpen => Stand.State["shiftStatus"]!.GetValue<bool>();

        /// <summary>
        /// The two stands stop in the reverse of their start order.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Stand.DisposeAsync();
            await Till.DisposeAsync();
        }
    }

    /// <summary>Сырники (390 ₽) at table 1, fiscalized in cash; the payment reaches the server unless told otherwise.</summary>
    private static async Task CashSaleAsync(Tab tab, string key, bool paid = true)
    {
        // Fiscalizes one line of 39000 kopecks (390 ₽) in cash, and the test fails unless the
        // register reports it as Fiscalized.
        var sale = Assert.IsType<FiscalSaleOutcome.Fiscalized>(await tab.Stand.Services.Sales.RunAsync(FiscalTests.Sale(key, "cash",
            lines: [new FiscalReceiptLine { Name = "Сырники со сметаной", Quantity = 1, Total = 39000, VatCode = "VAT20" }])));
        // With paid: false, the receipt is printed but never paid or marked, so it stays open for
        // the unpaid-receipt check at closing.
        if (!paid) return;
        // The order's idempotency key and client request id are both derived from the key, so each
        // sale in a test needs a distinct key.
        var order = await tab.Till.Tables.UpsertOrderAsync("tbl-1", new UpsertTableOrderRequestDto
        {
            Items = [new UpsertTableOrderItemDto { DishId = "dish-syrniki", Quantity = 1 }],
            OrderType = "hall", ClientRequestId = "local-" + key, ClientCreatedAt = DateTimeOffset.UtcNow.ToString("o"),
        }, default, "key-" + key);
        // The payment carries the fiscal data from the receipt and the order's server total as its
        // amount.
        tab.Till.Outbox.Enqueue(new OutboxOperation
        {
            Kind = OutboxKind.PayOrder, TableId = "tbl-1", OrderServerId = order.Id,
            Pay = new PayOrderRequestDto { PaymentMethod = "cash", Amount = order.Total, ClientRequestId = key, Fiscal = sale.Data },
        });
        await tab.Till.Outbox.FlushAsync();
        // Marking the receipt recorded by its external id keeps it out of UnpaidReceipts when the
        // shift closes.
        tab.Stand.Services.Sales.MarkPaymentRecorded(sale.ExternalId);
    }

    [Fact]
    public Task A_shift_opens_with_the_cashier_and_change_counts_its_cash_and_closes_with_the_difference_and_the_z_report() => UiSession.RunAsync(async () =>
    {
        await using var tab = await Tab.StartAsync();
        var shift = tab.Shift;

        await tab.OpenAsync("Ирина", "1000");
        // The change goes into the register with its shift.
        Assert.True(shift.IsOpen);
        Assert.Equal(("Ирина", "Ирина"), (shift.CurrentCashierName, tab.Till.Settings.CashierName));
        // 1000 ₽ of change is stored in kopecks.
        Assert.Equal(100000L, tab.Stand.Number("exchangeBalance"));
        Assert.Null(shift.FiscalNote);

        await CashSaleAsync(tab, "pay-1");
        // The expense is posted straight to the server and never touches the register. So the
        // expected cash counts it (1000 + 390 − 300 = 1090 ₽), while the register's cash counter
        // does not (100000 + 39000 = 139000).
        await new SuppliesApi(tab.Till.Api).CreateExpenseAsync(new CreateKassaExpenseRequestDto { Name = "Такси", Amount = 30000 }, "exp-1");
        // Totals are read again only on refresh, after both the sale and the expense.
        await shift.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((Money.Rub(390m), Money.Rub(390m), "1"), (shift.TotalFormatted, shift.CashFormatted, shift.OrdersFormatted));
        Assert.True(shift.ShowCashBreakdown);
        Assert.Equal((RuFormat.SignedMoney(-300m), Money.Rub(1090m)), (shift.CashExpensesSigned, shift.ExpectedCashFormatted));

        await shift.CashReportCommand.ExecuteAsync(null);
        Assert.Contains(new FiscalFact("Внесение", ShiftFiscal.Money(100000)), shift.FiscalReportFacts);
        // The register's cash counter is the last fact of the cash report.
        Assert.Equal(new FiscalFact("Наличных по счётчику ФР", ShiftFiscal.Money(139000)), shift.FiscalReportFacts[^1]);
        await shift.XReportCommand.ExecuteAsync(null);
        Assert.Contains(new FiscalFact("Чеков продажи", "1"), shift.FiscalReportFacts);

        // 50 ₽ short: the cashier sees it before closing and after.
        shift.ClosingCashText = "1040";
        await shift.PrimaryActionCommand.ExecuteAsync(null);
        Assert.True(shift.IsCloseConfirmVisible);
        Assert.EndsWith("Недостача " + Money.Rub(50m) + " — попадёт в отчёт по смене.", shift.CloseConfirmMessage);
        await shift.CloseShiftCommand.ExecuteAsync(null);

        Assert.False(shift.IsOpen);
        Assert.True(shift.HasLastShiftCashDiff);
        Assert.Equal("Недостача " + Money.Rub(50m), shift.LastShiftCashDiffValue);
        Assert.Equal("чеков 1 на " + ShiftFiscal.Money(39000), shift.ZReportLine);
        // The register closed its shift and issued exactly one Z report.
        Assert.Equal((false, 1L), (tab.RegisterShiftOpen, tab.Stand.Number("zReports")));
    });

    [Fact]
    public Task Opening_without_the_right_is_refused_and_the_button_goes_with_the_right() => UiSession.RunAsync(async () =>
    {
        await using var tab = await Tab.StartAsync(Till.SeedWithout("shift.open"));
        // The right was taken away after the tab read the rights.
        tab.Till.Settings.ShiftOpenDenied = false;

        // The server refuses the open. The view then marks the right as missing, hides the button,
        // and leaves the register's shift closed.
        await tab.OpenAsync("Ирина", "1000");

        Assert.False(tab.Till.Shift.IsOpen);
        Assert.True(tab.Shift.IsOpenDenied);
        Assert.False(tab.Shift.ShowPrimaryAction);
        Assert.False(tab.RegisterShiftOpen);
    });

    [Fact]
    public Task A_receipt_printed_but_not_paid_holds_the_close_even_without_the_register_until_the_cashier_marks_it() => UiSession.RunAsync(async () =>
    {
        await using var tab = await Tab.StartAsync();
        await tab.OpenAsync("Ирина", "0");
        await CashSaleAsync(tab, "pay-2", paid: false);

        await tab.CloseAsync();
        Assert.True(tab.Shift.IsUnpaidAsked);
        var row = Assert.Single(tab.Shift.UnpaidReceipts);
        Assert.Equal("Стол неизвестен, чек № 1, " + ShiftFiscal.Money(39000), row.Line);
        // Closing without the register does not get past unpaid receipts; the till's shift stays
        // open.
        await tab.Shift.CloseWithoutFrCommand.ExecuteAsync(null);
        Assert.True(tab.Shift.IsUnpaidAsked);
        Assert.True(tab.Till.Shift.IsOpen);

        // Marking the only row clears the question, so the next close goes through and prints the
        // Z report.
        tab.Shift.MarkUnpaidCommand.Execute(row);
        Assert.False(tab.Shift.IsUnpaidAsked);
        await tab.CloseAsync();

        Assert.False(tab.Till.Shift.IsOpen);
        Assert.Equal("чеков 1 на " + ShiftFiscal.Money(39000), tab.Shift.ZReportLine);
    });

    [Fact]
    public Task A_register_that_does_not_answer_keeps_the_shift_open_until_the_cashier_closes_without_it() => UiSession.RunAsync(async () =>
    {
        await using var tab = await Tab.StartAsync();
        await tab.OpenAsync("Ирина", "0");
        var device = tab.Stand.Services.Device;
        // The register's profile is pointed at a loopback port with no listener, so every call to
        // the register fails.
        device.Save(device.Profile! with { Port = TestServer.FreePort() });

        await tab.CloseAsync();
        Assert.True(tab.Shift.IsCloseProblemAsked);
        Assert.True(tab.Till.Shift.IsOpen);
        // A retry against the same dead port asks again.
        await tab.Shift.RetryFrCloseCommand.ExecuteAsync(null);
        Assert.True(tab.Shift.IsCloseProblemAsked);

        await tab.Shift.CloseWithoutFrCommand.ExecuteAsync(null);

        Assert.False(tab.Till.Shift.IsOpen);
        Assert.False(tab.Shift.HasZReport);
        // The till's shift closes without a Z report, and the register's shift is left open in its
        // state.
        Assert.True(tab.RegisterShiftOpen);
    });

    [Fact]
    public Task The_opening_balance_prompt_keeps_a_wrong_amount_and_returns_a_comma_amount() => UiSession.RunAsync(async () =>
    {
        var owner = new Window();
        owner.Show();
        OpenShiftDialog? dialog = null;
        // The class handler catches the dialog when it opens, and the using removes the handler
        // when the test ends.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<OpenShiftDialog>((shown, _) => dialog = shown);
        var prompt = OpenShiftDialog.PromptAsync(owner);
        // PromptAsync has shown the dialog before returning its task, so the handler has already
        // fired here.
        Assert.NotNull(dialog);
        var amount = dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "Amount");
        var error = dialog.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "Error");
        var button = dialog.GetVisualDescendants().OfType<Button>().Single();
        Assert.False(error.IsVisible);

        // Text that is not a number keeps the dialog open with a visible error, and the task stays
        // pending.
        amount.Text = "abc";
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(error.IsVisible);
        Assert.False(string.IsNullOrEmpty(error.Text));
        Assert.True(dialog.IsVisible);
        Assert.False(prompt.IsCompleted);

        // A comma decimal is accepted: "1,5" resolves the prompt to 1.5 and closes the dialog.
        amount.Text = "1,5";
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(1.5m, await prompt);
        Assert.False(dialog.IsVisible);
        owner.Close();
    });

    [Fact]
    public Task Typed_text_reads_back_as_the_view_model_tidies_it_and_a_port_box_can_be_emptied() => UiSession.RunAsync(async () =>
    {
        await using var tab = await Tab.StartAsync();
        var window = new Window { Content = new ShiftView { DataContext = tab.Shift } };
        window.Show();
        // The money box is the only visible box with the placeholder "0".
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "0" && t.IsEffectivelyVisible);
        box.Focus();

        window.KeyTextInput("abc");
        // RunJobs lets the dispatcher apply the binding round-trip before the text is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Letters are dropped, so the box reads back empty.
        Assert.Equal("", box.Text);
        window.KeyTextInput("3000");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Digits come back in the view model's money format, not as typed.
        Assert.Equal(MoneyInput.Display("3000"), box.Text);
        Assert.NotEqual("3000", box.Text);

        // A box bound to a number can still be emptied and retyped.
        var editor = new PrinterEditorViewModel(new PrinterProfile { Name = "Бар" },
            new PrintService(new PrinterProfileStore(path: null), () => ReceiptContext.Empty),
            new PrinterSectionSource(() => [], () => [], null), () => { }, (_, _) => { }, () => { }, _ => { });
        window.Content = new PrinterEditorView { DataContext = editor };
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var port = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "9100");
        port.Focus();
        port.CaretIndex = port.Text!.Length;
        // With the caret at the end, four backspaces empty the port box, even though it is bound
        // to a number.
        for (var i = 0; i < 4; i++)
        {
            window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal("", port.Text);
        window.KeyTextInput("9100");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("9100", port.Text);
        // The retyped text reaches the editor as the integer port.
        Assert.Equal(9100, editor.Port);
        window.Close();
    });
}
