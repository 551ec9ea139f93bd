using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.ApplicationLifetimes;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Headless;
using Avalonia.VisualTree;
using EldeVex.Core.Models;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;
using EldeVex.Features.Auth;
using EldeVex.Features.Hall;
using EldeVex.Features.Menu;
using EldeVex.Features.Orders;
using EldeVex.Features.Payment;
using EldeVex.Features.Shell;
using EldeVex.Features.Shift;
using EldeVex.Tests.Backend;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Shell;

/// <summary>The program as it starts: App's own wiring under the headless platform, against the backend stand-in.</summary>
public sealed class StartTests
{
    /// <summary>
    /// Starts App as Program does, with a fresh device (no keys) whose settings point at the
    /// stand-in; the main window is shown.
    /// </summary>
    private static (MainWindow Window, RootViewModel Root, ClassicDesktopStyleApplicationLifetime Lifetime) Start(Till till)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "secrets.json"));
        _ = new AppSettings { ApiBaseUrl = till.Address, ServerAddressIsCustom = true, FullScreen = false };
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // The session's App (Application.Current) gives the look; a second App, not yet started,
        // takes the desktop lifetime and runs the program's wiring.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        return (window, Assert.IsType<RootViewModel>(window.DataContext), lifetime);
    }

    private static async Task<ShellViewModel> PairAsync(MainWindow window, RootViewModel root)
    {
        window.KeyTextInput(Till.Code);
        await TestServer.UntilAsync(() => root.Content is ShellViewModel);
        return (ShellViewModel)root.Content;
    }

    private static T Shown<T>(Window window) where T : Visual
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>().Single(v => v.IsEffectivelyVisible);
    }

    [Fact]
    public Task The_program_opens_on_pairing_and_a_code_brings_the_shell_with_its_tabs_and_the_shift_gate_and_closes_after_its_checks()
        => UiSession.RunAsync(async () =>
        {
            await using var till = await Till.StartAsync(paired: false);
            var (window, root, lifetime) = Start(till);
            Assert.IsType<PairingViewModel>(root.Content);
            Shown<PairingView>(window);

            var shell = await PairAsync(window, root);
            Shown<ShellView>(window);
            window.UpdateLayout();
            var tabs = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("tab"));
            Assert.Equal(["Зал", "Заказы", "Смена", "Закуп", "Настройки"],
                tabs.Select(b => AutomationProperties.GetName(b)));
            Assert.Equal(CashierTab.Hall, shell.SelectedTab);
            // No shift is open on the stand-in: once the shift is known, the hall tab is the gate.
            await TestServer.UntilAsync(() => shell.CurrentPage is ShiftGateViewModel);
            Shown<ShiftGateView>(window);

            // Closing waits for the print queue and the outbox, then closes.
            window.Close();
            Assert.True(window.IsVisible);
            await TestServer.UntilAsync(() => !window.IsVisible);
            lifetime.TryShutdown();
            // The process would end here; the test disposes the shell so its services stop posting.
            (root.Content as IDisposable)?.Dispose();
        });

    /// <summary>
    /// Which page and cover the shell shows: the hall tab is the shift gate while the shift is
    /// closed and the hall once it is open; a tapped table covers the tabs with its order until the
    /// order screen closes; a guest's new order marks the orders tab until it is opened, and
    /// operations the server refused mark the settings tab; a held table with an order opens its payment.
    /// </summary>
    [Fact]
    public Task The_shell_shows_the_gate_the_hall_and_a_tables_order_as_the_shift_and_the_table_say()
        => UiSession.RunAsync(async () =>
        {
            await using var till = await Till.StartAsync(paired: false);
            var (window, root, lifetime) = Start(till);
            // An operation the server refused for good, left from an earlier run of this establishment.
            File.WriteAllText(Outbox.PathFor("est-berezka"), JsonSerializer.Serialize(
                new Outbox.OutboxFile { Rejected = [new OutboxOperation { Kind = OutboxKind.PayOrder, Title = "Стол 5", LastError = "Смена закрыта" }] },
                AppJsonContext.Default.OutboxFile));
            var shell = await PairAsync(window, root);
            // Refused operations are sorted out in Settings: their count is on its tab.
            Assert.Equal(1, shell.Tabs.Single(t => t.Tab == CashierTab.Settings).Badge);
            await TestServer.UntilAsync(() => shell.CurrentPage is ShiftGateViewModel gate && gate.CanOpenShift);

            ((ShiftGateViewModel)shell.CurrentPage).GoToShiftCommand.Execute(null);
            Assert.Equal(CashierTab.Shift, shell.SelectedTab);
            Assert.Equal([false, false, true, false, false], shell.Tabs.Select(t => t.IsSelected));
            Assert.IsType<ShiftViewModel>(shell.CurrentPage);
            shell.Shift.CashierName = "Анна";
            shell.Shift.OpeningCashText = "1000";
            await shell.Shift.PrimaryActionCommand.ExecuteAsync(null);
            Assert.True(shell.Shift.IsOpen);

            shell.SelectTabCommand.Execute(CashierTab.Hall);
            Assert.IsType<HallViewModel>(shell.CurrentPage);
            await TestServer.UntilAsync(() => shell.Hall.AllTables.Count > 0);
            shell.Hall.TapTable(shell.Hall.AllTables[0]);
            var menu = Assert.IsType<MenuViewModel>(shell.Cover);
            Assert.True(shell.HasCover);
            Shown<MenuView>(window);
            await menu.RequestBackCommand.ExecuteAsync(null);
            Assert.Null(shell.Cover);

            using var http = new HttpClient { BaseAddress = new Uri(till.Address) };
            var waiter = new { waiter_name = "Саша", items = new[] { new { dish_id = "dish-syrniki", quantity = 1 } } };
            (await http.PostAsJsonAsync("/stub/tables/tbl-2/waiter-ticket", waiter)).EnsureSuccessStatusCode();
            var ordersTab = shell.Tabs.Single(t => t.Tab == CashierTab.Orders);
            await TestServer.UntilAsync(() => ordersTab.HasBadge);
            shell.SelectTabCommand.Execute(CashierTab.Orders);
            Assert.IsType<OrdersViewModel>(shell.CurrentPage);
            Assert.Equal(0, ordersTab.Badge);

            // Holding a table with an order opens its payment, with the establishment's methods read at start.
            await TestServer.UntilAsync(() => shell.Hall.AllTables.Any(t => t.ServerId == "tbl-2" && t.IsFilled));
            shell.Hall.HoldTable(shell.Hall.AllTables.Single(t => t.ServerId == "tbl-2"));
            var payment = Assert.IsType<PaymentViewModel>(shell.Cover);
            Assert.Contains(payment.MethodOptions, o => o.Method == PaymentMethod.Transfer);
            lifetime.TryShutdown();
            // The process would end here; the test disposes the shell so its services stop posting.
            (root.Content as IDisposable)?.Dispose();
        });
}
