using System.Net;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EldeVex.Core.Models;
using EldeVex.Core.Offline;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;
using EldeVex.Features.Hall;
using EldeVex.Features.Menu;
using EldeVex.Stubs.Printer;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>
/// Taking an order at a table through MenuViewModel and TableOrderStore, joined as App.axaml.cs and
/// the shell join them, against the backend stand-in (and the printer stand-in for the tickets).
/// </summary>
public sealed class TableOrderTests
{
    /// <summary>
    /// The ItemChangeLog file sits in the till's temp folder, so a second Store over the same till
    /// shares the log, the cache and the outbox, as a restarted program would.
    /// </summary>
    private static TableOrderStore Store(Till till, PrintService? print = null) =>
        new(till.Tables, till.Orders, new ItemChangeLog(Path.Combine(till.Folder, "item-changes.json")),
            till.Cache, till.Outbox, till.Net, print);

    /// <summary>
    /// The server id is "tbl-" plus the number, shifted by 8 for takeaway tables: Table(1,
    /// TableZone.Takeaway) is "tbl-9" and Table(2) is "tbl-2", which is why the first test reads
    /// the order back from "tbl-9".
    /// </summary>
    private static TableViewModel Table(int number, TableZone zone = TableZone.Hall) =>
        new(Guid.NewGuid(), number, zone, 0.5, 0.5, serverId: "tbl-" + (zone == TableZone.Takeaway ? number + 8 : number));

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once more than 10 000 ms have passed. The
    /// condition is checked before any delay, so a condition that already holds returns at once.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    private static async Task<string[]> JobsAsync(string folder, int count)
    {
        // Waits for at least count files but then reads all of them, so the returned array can
        // hold more jobs than asked for.
        await UntilAsync(() => Directory.GetFiles(folder).Length >= count);
        // Jobs are sorted by path before decoding, so index 0 is the first job only while later
        // jobs get names that sort after earlier ones.
        return [.. Directory.GetFiles(folder).Order().Select(f => CyrillicEncoding.Cp866.GetString(File.ReadAllBytes(f)))];
    }

    [Fact]
    public Task An_order_is_taken_sent_moved_and_cancelled_through_the_menu() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        using var stop = new CancellationTokenSource();
        var port = TestServer.FreePort();
        var jobs = Directory.CreateDirectory(Path.Combine(till.Folder, "printed")).FullName;
        // Runs in the background for the whole test, accepting jobs on the free port and writing
        // each one as a file into the jobs folder.
        _ = new RawPrinter(new PrinterOptions(IPAddress.Loopback, port, jobs)).RunAsync(stop.Token);
        var printers = new PrinterProfileStore(path: null);
        // PrintOnAdd makes the commit below print a kitchen ticket, which is the first job checked
        // after the order is sent.
        printers.Upsert(new PrinterProfile { Name = "Кухня", Host = "127.0.0.1", Port = port, PrintOnAdd = true });
        var orders = Store(till, new PrintService(printers, () => new ReceiptContext("Берёзка", "Ирина", "₽")));
        var (first, second) = (Table(1, TableZone.Takeaway), Table(2));
        var menu = new MenuViewModel(till.Menu, orders, first, () => [first, second], canTransfer: true);
        TableViewModel? movedTo = null;
        menu.Moved += (_, target) => movedTo = target;

        await menu.ActivateAsync();
        Assert.Null(menu.Notice);
        // The Завтраки category lists exactly these three dishes, in this order.
        menu.SelectCategoryCommand.Execute(menu.Categories.Single(c => c.Name == "Завтраки"));
        Assert.Equal(["dish-syrniki", "dish-omelet", "dish-porridge"], menu.Items.Select(i => i.Id));
        menu.SearchText = "латте";
        // The search leaves only the latte. Activating it opens a modifier pick instead of adding
        // a line, and the line is added only when the pick is confirmed.
        menu.ActivateCommand.Execute(Assert.Single(menu.Items));
        var pick = menu.ModifierPick!;
        pick.ToggleCommand.Execute(pick.Options.Single(o => o.Name == "Овсяное молоко"));
        pick.ConfirmCommand.Execute(null);
        Assert.False(menu.HasModifierPick);
        menu.SearchText = "";
        var porridge = menu.Items.Single(i => i.Id == "dish-porridge");
        // Activating the same dish twice raises one line to quantity 2 rather than adding a second
        // line.
        menu.ActivateCommand.Execute(porridge);
        menu.ActivateCommand.Execute(porridge);
        // Lines[1] is the porridge, since the latte was added first. One increment and one
        // decrement leave its quantity at 2.
        menu.Lines[1].IncrementCommand.Execute(null);
        menu.Lines[1].DecrementCommand.Execute(null);
        Assert.Equal(2, porridge.Quantity);
        menu.OpenDetailsCommand.Execute(null);
        menu.Details!.Comment = "у окна";
        menu.Details.PhoneInput = "89161234567";
        menu.Details.Address = "ул. Лесная, 5";
        menu.Details.SaveCommand.Execute(null);
        // Saving details only edits the draft, so nothing has reached the server yet and the table
        // is still free.
        Assert.False(first.IsOccupied);

        await menu.CommitCommand.ExecuteAsync(null);

        Assert.Null(menu.Notice);
        var order = (await till.Tables.CurrentOrderAsync("tbl-9"))!;
        // Latte 1 × 330 plus porridge 2 × 280 gives 330 + 560 = 890, the table total checked
        // below.
        Assert.Equal([("dish-latte", 1, 330m), ("dish-porridge", 2, 280m)], order.Items.Select(i => (i.DishId!, i.Quantity, i.Price)));
        Assert.Equal("Овсяное молоко", Assert.Single(order.Items[0].Modifiers!).Name);
        Assert.Equal(("у окна", "ул. Лесная, 5"), (order.Comment, order.DeliveryAddress));
        // Only the last ten digits of the typed 89161234567 are checked, so the stored prefix is
        // left open.
        Assert.EndsWith("9161234567", order.ClientPhone);
        Assert.Equal(890m, first.Total);
        Assert.Contains("Латте", (await JobsAsync(jobs, 1))[0]);

        await menu.PrintPrecheckCommand.ExecuteAsync(null);
        Assert.Equal("Пречек напечатан", menu.Notice);
        Assert.Contains("ПРЕДЧЕК", (await JobsAsync(jobs, 2))[1]);

        // The move pick offers one section with one option, the other table. Selecting it raises
        // Moved with that table.
        menu.OpenMoveCommand.Execute(null);
        var free = Assert.Single(Assert.Single(menu.MovePick!.Sections).Options);
        await menu.MovePick.SelectTableCommand.ExecuteAsync(free);

        Assert.Same(second, movedTo);
        Assert.Null(await till.Tables.CurrentOrderAsync("tbl-9"));
        // The move keeps the order id: the order leaves "tbl-9" and now sits on "tbl-2".
        Assert.Equal(order.Id, (await till.Tables.CurrentOrderAsync("tbl-2"))!.Id);
        Assert.True(second.IsOccupied);

        // A second view model over the same store and the target table opens the moved order, as
        // the shell would after the Moved event.
        var onSecond = new MenuViewModel(till.Menu, orders, second, () => [first, second], canTransfer: true);
        var closed = false;
        // Closed with a null error means the screen closed after a successful cancel.
        onSecond.Closed += (_, error) => closed = error is null;
        await onSecond.ActivateAsync();
        await onSecond.CancelOrderCommand.ExecuteAsync(null);

        Assert.True(closed);
        Assert.Equal("CANCELLED", (await till.Orders.GetAsync(order.Id)).Status);
        Assert.False(second.IsOccupied);
        // Only a third printed job is awaited, not its content.
        await JobsAsync(jobs, 3);
    });

    [Fact]
    public Task An_order_sent_without_a_connection_is_queued_reaches_the_backend_once_and_so_does_its_cancel() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var orders = Store(till);
        var table = Table(3);
        var menu = new MenuViewModel(till.Menu, orders, table, () => [table], canTransfer: false);
        await menu.ActivateAsync();
        // The menu is loaded before the address goes dead, so only the commit meets the missing
        // connection.
        till.Settings.ApiBaseUrl = Till.DeadAddress();
        menu.SearchText = "медовик";
        menu.ActivateCommand.Execute(Assert.Single(menu.Items));

        await menu.CommitCommand.ExecuteAsync(null);

        Assert.Null(menu.Notice);
        Assert.True(orders.IsQueued(table));
        Assert.True(menu.HasStatus);
        Assert.True(table.IsOccupied);
        till.Settings.ApiBaseUrl = till.Address;
        // Two flushes in a row must still leave a single order on the server, as the list below
        // checks. The queued send is not repeated.
        await till.Outbox.FlushAsync();
        await till.Outbox.FlushAsync();
        await UntilAsync(() => !orders.IsQueued(table));
        var order = Assert.Single((await till.Orders.ListAsync(new(null, "", 50, 0))).Results);
        Assert.Equal(("dish-medovik", 1), (order.Items[0].DishId, order.Items[0].Quantity));
        // Once the queue is sent, the store holds the server's id for the table.
        Assert.Equal(order.Id, orders.ServerOrderId(table));

        till.Settings.ApiBaseUrl = Till.DeadAddress();
        // ReportFailure makes the connectivity state show the till as offline, so the cancel is
        // queued at once and the table is freed before the server hears of it.
        till.Net.ReportFailure("нет связи");
        var cancel = await orders.CancelAsync(table);
        Assert.True(cancel.Queued);
        Assert.False(table.IsOccupied);
        till.Settings.ApiBaseUrl = till.Address;
        await till.Outbox.FlushAsync();
        Assert.False(till.Outbox.HasPending);
        Assert.Equal("CANCELLED", (await till.Orders.GetAsync(order.Id)).Status);
    });

    [Fact]
    public Task Leaving_with_typing_not_added_asks_first_and_then_keeps_only_what_was_added() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var orders = Store(till);
        var table = Table(8);
        var menu = new MenuViewModel(till.Menu, orders, table, () => [table], canTransfer: false);
        var closed = false;
        menu.Closed += (_, error) => closed = error is null;
        await menu.ActivateAsync();
        menu.SearchText = "медовик";
        menu.ActivateCommand.Execute(Assert.Single(menu.Items));
        await menu.CommitCommand.ExecuteAsync(null);
        // This second medovik is added after the commit, so it stays local and uncommitted.
        menu.ActivateCommand.Execute(Assert.Single(menu.Items));

        // Back with uncommitted additions shows a confirm instead of closing. Leave then closes
        // and drops them, leaving quantity 1 both locally and on the server.
        await menu.RequestBackCommand.ExecuteAsync(null);
        Assert.True(menu.IsLeaveConfirmVisible);
        Assert.False(closed);
        await menu.LeaveCommand.ExecuteAsync(null);

        Assert.True(closed);
        Assert.Equal(1, Assert.Single(orders.Lines(table)).Quantity);
        Assert.Equal(1, Assert.Single((await till.Tables.CurrentOrderAsync("tbl-8"))!.Items).Quantity);
    });

    [Fact]
    public Task A_draft_not_yet_sent_survives_a_restart_and_is_sent_from_the_restarted_till() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Menu.EnsureLoadedAsync();
        var table = Table(4);
        var orders = Store(till);
        var syrniki = till.Menu.DishById("dish-syrniki")!;
        // The cheesecakes go in with all of their modifiers.
        orders.AddDish(table, syrniki, syrniki.Modifiers);
        orders.AddDish(table, till.Menu.DishById("dish-medovik")!);
        // CommitDraft does not send anything. Flushing the cache writes the lines to disk, where
        // the restarted store below reads them back.
        orders.CommitDraft(table);
        await till.Cache.FlushAsync();

        var restarted = Store(till);

        Assert.Equal(orders.Lines(table).Select(l => (l.LineKey, l.Quantity, l.UnitPrice)),
            restarted.Lines(table).Select(l => (l.LineKey, l.Quantity, l.UnitPrice)));
        // The restored lines count as dirty, since they never reached the server, and a plain
        // flush sends them.
        Assert.True(restarted.IsDirty(table));
        Assert.Null((await restarted.FlushAsync(table)).Error);
        Assert.Equal(719m, (await till.Tables.CurrentOrderAsync("tbl-4"))!.Total);
    });

    [Fact]
    public Task Lines_sent_to_an_order_closed_on_another_device_are_split_off_and_sent_as_a_new_order() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Menu.EnsureLoadedAsync();
        var table = Table(5);
        var orders = Store(till);
        await orders.OpenAsync(table);
        orders.AddDish(table, till.Menu.DishById("dish-croissant")!);
        orders.CommitDraft(table);
        await orders.FlushAsync(table);
        var closedId = orders.ServerOrderId(table)!;
        // Cancelling the order straight through OrdersApi plays the part of another device closing
        // it.
        await till.Orders.CancelAsync(closedId, [], default, "another-device");
        orders.AddDish(table, till.Menu.DishById("dish-medovik")!);
        orders.CommitDraft(table);

        var result = await orders.FlushAsync(table);

        // Flushing into the closed order fails with a message about a separate order. The store
        // keeps only the lines not yet sent, the medovik, and sets a leftover notice.
        Assert.Contains("отдельным заказом", result.Error);
        Assert.Equal("dish-medovik", Assert.Single(orders.Lines(table)).DishId);
        Assert.NotNull(orders.LeftoverNotice(table));
        // A flush made while leaving the screen does nothing with the split lines. Only a normal
        // flush sends them, as a new order with a new id.
        Assert.Equal(TableFlushResult.NoOp, await orders.FlushAsync(table, leaving: true));
        Assert.Null((await orders.FlushAsync(table)).Error);
        var fresh = (await till.Tables.CurrentOrderAsync("tbl-5"))!;
        Assert.NotEqual(closedId, fresh.Id);
        Assert.Equal("dish-medovik", Assert.Single(fresh.Items).DishId);
        Assert.Null(orders.LeftoverNotice(table));
    });

    [Fact]
    public Task Cancel_is_refused_without_the_right_once_the_order_is_on_the_server() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Menu.EnsureLoadedAsync();
        var (sent, typed) = (Table(6), Table(7));
        var orders = Store(till);
        // The store asks this callback whether the cashier may cancel, and here the answer is
        // always no.
        orders.CanCancelOrders = () => false;
        var medovik = till.Menu.DishById("dish-medovik")!;
        orders.AddDish(sent, medovik);
        orders.CommitDraft(sent);
        await orders.FlushAsync(sent);

        var refused = await orders.CancelAsync(sent);

        // Once the order is on the server, cancel is refused: its status stays NEW and the table
        // stays occupied.
        Assert.StartsWith("У вас нет права отменять заказы", refused.Error);
        Assert.Equal("NEW", (await till.Orders.GetAsync(orders.ServerOrderId(sent)!)).Status);
        Assert.True(sent.IsOccupied);
        orders.AddDish(typed, medovik);
        // A table whose lines were never sent can still be cleared without the right.
        Assert.Null((await orders.CancelAsync(typed)).Error);
        Assert.True(orders.IsEmpty(typed));
    });

    [Fact]
    public Task The_menu_view_shows_the_dishes_and_its_code_built_panels_reach_the_view_model() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await till.Menu.EnsureLoadedAsync();
        var (table, free) = (Table(1), Table(2));
        var orders = Store(till);
        var menu = new MenuViewModel(till.Menu, orders, table, () => [table, free], canTransfer: true);
        orders.AddDish(table, till.Menu.DishById("dish-medovik")!);

        UiSession.Run(() =>
        {
            // Run executes at once here, because it is called inside RunAsync, which is already on
            // the UI thread.
            var window = new Window { Content = new MenuView { DataContext = menu }, Width = 1280, Height = 800 };
            window.Show();
            Button[] Buttons(string style)
            {
                // Pending dispatcher jobs are run first, so the visual tree reflects the view
                // model's latest state before the buttons are searched.
                Dispatcher.UIThread.RunJobs();
                return [.. window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains(style))];
            }
            Assert.Equal(menu.Items.Count, Buttons("dish").Length);

            menu.ActivateCommand.Execute(menu.Items.Single(i => i.Id == "dish-latte"));
            var oat = Buttons("optionRow").Single(b => b.CommandParameter is ModifierOptionViewModel { Name: "Овсяное молоко" });
            // The option is toggled through the button's own Command and parameter, which proves
            // the code-built option rows are bound to the pick.
            oat.Command!.Execute(oat.CommandParameter);
            Assert.Equal("Выбрано: 1", menu.ModifierPick!.HintText);
            menu.ModifierPick.CancelCommand.Execute(null);

            menu.OpenMoveCommand.Execute(null);
            var tile = Assert.Single(Buttons("tableTile"));
            // The single table tile must hold the very command object of the move pick, not a copy
            // of it.
            Assert.Same(menu.MovePick!.SelectTableCommand, tile.Command);
            window.Close();
        });
    });
}
