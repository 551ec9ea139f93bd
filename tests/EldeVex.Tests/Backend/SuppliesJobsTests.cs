/*
 * Tests the Supplies tab's jobs (new supplies, write-offs and cash expenses) through
 * SuppliesViewModel and its drafts, against a started Till whose server holds the stock read back
 * at the end. Tab builds the view model from the till's services, with a fresh SuppliesStore
 * unless one is passed in. Pick selects a row's stock option by id, and Until polls for state that
 * the store reloads in the background. Line amounts are checked in kopecks, and totals as
 * formatted rubles.
 */
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;
using EldeVex.Features.Supplies;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The Supplies tab through SuppliesViewModel as ShellViewModel.cs builds it, against the backend stand-in's stock.</summary>
public sealed class SuppliesJobsTests
{
    /// <summary>
    /// The supplies store is optional, so a test can keep its own instance and refresh it later.
    /// Fiscal is passed only when a test pays through the register.
    /// </summary>
    private static SuppliesViewModel Tab(Till till, SuppliesStore? supplies = null, ShiftFiscal? fiscal = null)
        => new(supplies ?? new SuppliesStore(new SuppliesApi(till.Api)), new StoreStore(new StoreApi(till.Api)), till.Config,
            till.Shift, till.Settings, fiscal);

    /// <summary>
    /// Single throws unless exactly one option matches. A null id matches the option with no Item,
    /// which is the one for a new item.
    /// </summary>
    private static StockOption Pick(SupplyDraftRowViewModel row, string? stockId) => row.Options.Single(o => o.Item?.Id == stockId);

    /// <summary>
    /// Waits up to 100 times 50 ms, then asserts, so a timeout fails the test rather than throwing.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        // The store reloads its lists in the background after a write.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public Task A_supply_of_a_stock_item_and_a_new_item_is_paid_from_the_till_through_the_shortage_confirmation_and_opens_as_a_card() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartShiftAsync(0m);
        await using var stand = await FiscalStand.StartAsync();
        var fiscal = till.FiscalOn(stand);
        var tab = Tab(till, fiscal: fiscal);

        await tab.ActivateAsync();
        // A fresh shift has no supplies yet, but write-offs and expenses are already allowed.
        Assert.Equal((true, "Поставок пока нет", true, true), (tab.IsEmpty, tab.EmptyTitle, tab.CanWriteOff, tab.CanAddExpense));
        await tab.NewSupplyCommand.ExecuteAsync(null);
        var draft = tab.Draft!;

        // Eggs, entered in pieces: 60 × 14 ₽.
        var eggs = draft.Rows[0];
        // Picking eggs makes the row enter the item's pack, a tray at 420 ₽. At 14 ₽ a piece that
        // tray holds 30, and SwitchToBase moves the quantity and price to pieces.
        eggs.Selected = Pick(eggs, "stk-eggs");
        Assert.Equal(("Лоток", "420"), (eggs.EntryUnit, eggs.PriceRubText));
        eggs.SwitchToBaseCommand.Execute(null);
        eggs.QuantityText = "60";
        // A new syrup, entered in bottles of 0,5 l: 4 × 300 ₽ is 2 l at 600 ₽.
        draft.AddRowCommand.Execute(null);
        var syrup = draft.Rows[1];
        syrup.Selected = Pick(syrup, null);
        (syrup.NewName, syrup.Unit, syrup.PackLabel, syrup.PackSizeText) = ("Сироп ванильный", "л", "бутылка", "0,5");
        (syrup.QuantityText, syrup.PriceRubText) = ("4", "300");
        // The lines in kopecks are 60 × 14 ₽ = 84000 and 4 × 300 ₽ = 120000, together 204000, the
        // sum put into the register below.
        Assert.Equal((84000, 120000), (eggs.LineKopecks, syrup.LineKopecks));
        (draft.Supplier, draft.Comment) = ("Ферма «Заречье»", "Утренний привоз");
        draft.SelectPaymentCommand.Execute(draft.PaymentOptions.Single(o => o.Source == SupplyPaymentSource.KassaCash));
        await stand.CashInAsync(fiscal, 204000);

        // The till's drawer is empty: the backend refuses until the cashier agrees to go negative.
        await draft.SubmitCommand.ExecuteAsync(null);
        // The first submit stops at the shortage prompt, and no supply is listed yet.
        Assert.True(draft.IsCashShortageVisible);
        Assert.Empty(tab.Rows);
        draft.CashShortage!.IsNegativeAllowed = true;
        // Proceeding with a negative balance allowed sends the supply, closes the draft and lists
        // one row.
        await draft.CashShortage.ProceedCommand.ExecuteAsync(null);

        Assert.Null(tab.Draft);
        var row = Assert.Single(tab.Rows);
        Assert.Equal(("Ферма «Заречье»", Money.RubFromKopecks(204000), "Из кассы"), (row.SupplierTitle, row.TotalFormatted, row.PaymentTitle));
        Assert.False(tab.IsEmpty);
        tab.OpenSupplyCommand.Execute(row);
        var card = tab.Selected!;
        Assert.Equal(["Яйцо куриное", "Сироп ванильный"], card.Items.Select(i => i.Name));
        Assert.Contains(new SupplyMetaRow("Оплата", "Наличные из кассы"), card.Facts);
        tab.CloseSupplyCommand.Execute(null);
        Assert.False(tab.HasSelection);

        // The backend holds the stock; the register paid it out of its drawer in the background.
        var stock = (await new SuppliesApi(till.Api).StockItemsAsync()).ToList();
        // The eggs rise by 60 to 150. The syrup's 4 bottles of 0,5 l arrive as 2 l at 60000
        // kopecks a litre.
        Assert.Equal(150, stock.Single(s => s.Id == "stk-eggs").Quantity);
        Assert.Equal((2, 60000L), stock.Where(s => s.Name == "Сироп ванильный").Select(s => (s.Quantity, s.CostPerUnit)).Single());
        // The register pays out in the background, so its balance is polled until it reaches zero.
        await Until(() => stand.Number("exchangeBalance") == 0);
    });

    [Fact]
    public Task Picking_an_item_in_one_row_keeps_another_rows_entry_and_the_totals_follow_packs_and_base_units() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // The shift is refreshed before the draft is built, since the draft reads till.Shift.
        await till.Shift.RefreshAsync();
        var supplies = new SuppliesStore(new SuppliesApi(till.Api));
        var draft = new NewSupplyViewModel(supplies, till.Shift, _ => { }, () => { });
        await draft.InitializeAsync();

        // Cups come in packs of 50 at 6 ₽ apiece: 3 packs at 300 ₽.
        var cups = draft.Rows[0];
        cups.Selected = Pick(cups, "stk-cups");
        cups.QuantityText = "3";
        // Three packs of 50 make 150 pieces, and 300 ₽ a pack is 6 ₽ apiece, so the line is 3 ×
        // 30000 = 90000 kopecks.
        Assert.Equal(("300", 150.0, 90000), (cups.PriceRubText, cups.BaseQuantity, cups.LineKopecks));
        // Switching to pieces keeps the total; a price typed per piece then stays so.
        cups.SwitchToBaseCommand.Execute(null);
        // In pieces the quantity becomes 150 and the price 6 ₽, with the total unchanged.
        Assert.Equal(("150", "6", 90000), (cups.QuantityText, cups.PriceRubText, cups.LineKopecks));
        // 150 × 5,5 ₽ = 825 ₽, the 82500 kopecks checked once the milk row is set.
        cups.PriceRubText = "5,5";

        draft.AddRowCommand.Execute(null);
        var milk = draft.Rows[1];
        milk.Selected = Pick(milk, "stk-milk");
        milk.QuantityText = "2,5";

        // Setting another row left the cups in pieces at the typed 5,5 ₽.
        Assert.Equal((false, "5,5", 82500), (cups.UsesPacks, cups.PriceRubText, cups.LineKopecks));
        // The milk is 2,5 × 95 ₽ = 237,50 ₽. With the cups that makes 82500 + 23750 = 106250
        // kopecks.
        Assert.Equal(23750, milk.LineKopecks);
        Assert.Equal(Money.RubFromKopecks(106250), draft.TotalFormatted);
        // A new item at 100 ₽ a pack of 3 costs a whole 3333 kopecks apiece.
        draft.AddRowCommand.Execute(null);
        var napkins = draft.Rows[2];
        napkins.Selected = Pick(napkins, null);
        (napkins.NewName, napkins.PackLabel, napkins.PackSizeText, napkins.PriceRubText) = ("Салфетки", "пачка", "3", "100");
        // 10000 kopecks split over 3 pieces is kept as 3333, so the line is 3 × 3333 = 9999, one
        // kopeck under the pack price.
        Assert.Equal((3333, 9999, "1 × пачка 3 шт = 3 шт"), (napkins.BaseCostKopecks, napkins.LineKopecks, napkins.PackMathText));
        // A stock item picked in that row then hides its pack-size field.
        var raised = new List<string?>();
        // The raised property names are recorded to prove that the view is told HasPackSize
        // changed.
        napkins.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        napkins.Selected = Pick(napkins, "stk-flour");
        Assert.Contains(nameof(napkins.HasPackSize), raised);
        Assert.False(napkins.HasPackSize);
    });

    /// <summary>
    /// Two lines with a reason and a comment are written off, then read back both from the tab's
    /// lists and from the server's stock.
    /// </summary>
    [Fact]
    public Task A_write_off_of_two_items_with_a_reason_lists_under_the_shift_and_takes_the_stock() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var tab = Tab(till);
        await tab.ActivateAsync();

        await tab.WriteOffCommand.ExecuteAsync(null);
        var form = tab.WriteOffDraft!;
        form.Lines[0].Selected = form.Lines[0].Options.Single(s => s.Id == "stk-milk");
        form.Lines[0].QuantityText = "30";
        // 30 exceeds the milk in stock and is flagged before any submit. The 2 set next is within
        // the stock.
        Assert.True(form.Lines[0].IsOverStock);
        form.Lines[0].QuantityText = "2";
        form.AddLineCommand.Execute(null);
        form.Lines[1].Selected = form.Lines[1].Options.Single(s => s.Id == "stk-cream");
        form.Lines[1].QuantityText = "0,5";
        // Both lines are filled in but no reason is chosen, so submit is disabled and shows this
        // hint.
        Assert.Equal(("Выберите причину списания", false), (form.ValidationHint, form.SubmitCommand.CanExecute(null)));
        form.SelectReasonCommand.Execute(form.Reasons.Single(r => r.Title == "Порча"));
        form.Comment = "Скисло";
        // The submit title carries the total of both lines, 400 ₽.
        Assert.Equal($"Списать · {Money.RubFromKopecks(40000)}", form.SubmitTitle);
        await form.SubmitCommand.ExecuteAsync(null);

        Assert.Null(tab.WriteOffDraft);
        // The rows and the shift note arrive through the background reload, hence the wait.
        await Until(() => tab.WriteOffRows.Count == 2 && tab.WriteOffsNote == "−" + Money.RubFromKopecks(40000));
        Assert.Contains(tab.WriteOffRows, r => r.Title == "Сливки 33%" && r.Subtitle.StartsWith("0,5 л · Порча") && r.Comment == "Скисло");
        var stock = (await new SuppliesApi(till.Api).StockItemsAsync()).ToList();
        // On the server the milk is 24 − 2 = 22 and the cream 3 − 0,5 = 2,5.
        Assert.Equal((22.0, 2.5), (stock.Single(s => s.Id == "stk-milk").Quantity, stock.Single(s => s.Id == "stk-cream").Quantity));
    });

    [Fact]
    public Task A_cash_expense_with_a_category_lists_under_the_shift_and_an_empty_name_or_amount_is_not_sent() => UiSession.RunAsync(async () =>
    {
        // The shift opens with 5000 in the drawer, more than the 350 ₽ expense.
        await using var till = await Till.StartShiftAsync(5000m);
        var supplies = new SuppliesStore(new SuppliesApi(till.Api));
        var tab = Tab(till, supplies);
        await tab.ActivateAsync();

        await tab.AddExpenseCommand.ExecuteAsync(null);
        var form = tab.ExpenseDraft!;
        // The category list starts with the no-category option, followed by the named categories.
        Assert.Equal(["Без статьи", "Хозтовары", "Продукты", "Доставка", "Ремонт и обслуживание"], form.Categories.Select(c => c.Title));
        (form.Name, form.AmountText) = ("  ", "350");
        // A name of only spaces counts as empty, and so does an empty amount, so neither form can
        // be sent.
        Assert.False(form.SubmitCommand.CanExecute(null));
        (form.Name, form.AmountText) = ("Такси до склада", "");
        Assert.False(form.SubmitCommand.CanExecute(null));
        form.AmountText = "350";
        form.SelectedCategory = form.Categories.Single(c => c.Title == "Доставка");
        await form.SubmitCommand.ExecuteAsync(null);

        Assert.Null(tab.ExpenseDraft);
        // The list as the backend keeps it (the newest reload wins over the store's own).
        await supplies.RefreshExpensesAsync();
        var row = Assert.Single(tab.ExpenseRows);
        Assert.Equal(("Такси до склада", RuFormat.SignedMoney(-350m)), (row.Title, row.AmountFormatted));
        Assert.StartsWith("Доставка · ", row.Caption);
        Assert.True(tab.HasShiftActivity);
        await till.Shift.RefreshAsync();
        // The shift's totals count the expense as 350 of cash expenses.
        Assert.Equal(350m, till.Shift.Current!.Totals.CashExpenses);
    });
}
