/*
 * Drives the guest-screen flow end to end on the UI thread. A till in Broadcast mode publishes its
 * table's order, payment and receipt through CustomerDisplayService. A second device, paired
 * separately and kept in its own folder, follows that till in Display mode through
 * RemoteDisplayViewModel, polled by UntilAsync. The display has to list the till as a source and
 * have it picked in its own view before it shows any of the till's stages.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Services;
using EldeVex.Features.CustomerDisplay;
using EldeVex.Features.Hall;
using EldeVex.Features.Payment;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>
/// The guest display: one till publishes in Broadcast mode (CustomerDisplayService), a second
/// device with its own data folder follows it in Display mode (RemoteDisplayViewModel); both on
/// the UI thread, as in the program.
/// </summary>
public class CustomerDisplayTests
{
    /// <summary>
    /// One test walks the whole sequence (order, paying with a discount and a QR method, paid,
    /// idle, leave) because each stage follows the one before it on the same published table.
    /// </summary>
    [Fact]
    public Task A_second_device_follows_the_tills_order_payment_and_receipt_then_leaves_for_settings()
        => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // The shift is opened with a float before anything else so that the order and the payment
        // below have a shift to land in.
        await till.Shift.OpenAsync("Ирина", 3000m, null);
        await till.Menu.EnsureLoadedAsync();
        till.Settings.CustomerDisplayMode = CustomerDisplayMode.Broadcast;
        // Payment methods are loaded from the server because both the payment screen and the
        // display's branding read them; MethodText and the QR payload come from them later.
        var methods = new PaymentSettingsStore(new PaymentSettingsApi(till.Api), till.Settings, till.Cache, till.Net);
        await methods.RefreshAsync();
        var orders = new TableOrderStore(till.Tables, till.Orders, new ItemChangeLog(), till.Cache, till.Outbox, till.Net);
        var table = new TableViewModel(Guid.NewGuid(), 2, TableZone.Hall, 0, 0, serverId: "tbl-2");
        // Two syrniki are added, then committed and flushed to the server; the error must be null
        // or the display would have no server order to show. At 390 each, the line is 2 × 390 =
        // 780.
        orders.AddDish(table, till.Menu.DishById("dish-syrniki")!);
        orders.AddDish(table, till.Menu.DishById("dish-syrniki")!);
        orders.CommitDraft(table);
        Assert.Null((await orders.FlushAsync(table)).Error);
        using var service = new CustomerDisplayService(orders, till.Menu, till.Settings, till.Auth, new CustomerDisplayApi(till.Api));

        // The guest screen: another device, paired with the second code, in its own folder.
        var folder = Path.Combine(till.Folder, "guest");
        // The guest device gets its own settings file in a subfolder, so its mode, address and
        // chosen source are independent of the till's settings.
        var settings = new AppSettings(Path.Combine(folder, "settings.json"))
        {
            ApiBaseUrl = till.Address, ServerAddressIsCustom = true, CustomerDisplayMode = CustomerDisplayMode.Display,
        };
        // A separate secret store gives the guest its own credentials after pairing, distinct from
        // till.Auth.
        var auth = new AuthStore(new SecretStore(Path.Combine(folder, "secrets.json")));
        using var net = new Connectivity(settings);
        var api = new ApiClient(settings, auth, net);
        await new PairingApi(api, auth, settings, new InstanceDirectory(settings, auth, "https://api.galvitec.example")).PairAsync("731605");
        using var branding = new CustomerDisplayBranding(till.Menu, methods, auth, settings);
        var settingsOpened = false;
        // The leave callback only sets a flag, which the test reads after LeaveCommand runs.
        using var display = new RemoteDisplayViewModel(new CustomerDisplayApi(api), settings, auth, branding, () => settingsOpened = true);

        // Publishing happens after a debounce, so the test waits until the display's source list
        // holds exactly the one till.
        service.ShowOrder(table);
        await UntilAsync(display, () => display.Sources.Count == 1);
        // The till is picked on the display's own list, as its window shows it.
        var window = new Window { Content = new RemoteDisplayView { DataContext = display } };
        window.Show();
        window.UpdateLayout();
        // The source row is found by its visible text, so this exercises the real view binding
        // rather than calling the view model directly.
        var row = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, display.Sources[0].SourceName));
        // Running the row's command stores the till's device id as the display's
        // CustomerDisplaySource; only after that does the display show the till's stage.
        row.Command!.Execute(row.CommandParameter);
        window.Close();
        Assert.Equal(till.Auth.DeviceId, settings.CustomerDisplaySource);
        await UntilAsync(display, () => display.Screen.Stage == "order");
        var line = Assert.Single(display.Screen.Lines);
        // Quantity and price are joined by non-breaking spaces around the ×, so the detail reads
        // as "2 × 390 ₽" and does not wrap.
        Assert.Equal(("Сырники со сметаной", "2\u00A0×\u00A0390 ₽", "780 ₽"), (line.Name, line.Detail, line.Amount));

        var payment = new PaymentViewModel(orders, methods, table, 15, null, null);
        service.ShowPaying(table, payment);
        await payment.ActivateAsync();
        // The 10% chip takes 780 down by 78 to 702, which is what the display must show as
        // DiscountText and TotalText.
        payment.SelectChipCommand.Execute(payment.DiscountChips.Single(c => c.Percent == 10));
        payment.SelectMethodCommand.Execute(payment.MethodOptions.Single(o => o.Method == PaymentMethod.Transfer));
        // The transfer method is what produces a QR payload, so the wait requires both the paying
        // stage and a non-null payload.
        await UntilAsync(display, () => display.Screen.IsPaying && display.Screen.QrPayload is not null);
        Assert.Equal(("−78 ₽", "702 ₽"), (display.Screen.DiscountText, display.Screen.TotalText));
        Assert.StartsWith("Перевод\nПеревод по номеру телефона", display.Screen.MethodText);

        await payment.PayCommand.ExecuteAsync(null);
        await UntilAsync(display, () => display.Screen.IsPaid);
        Assert.Equal("Спасибо! Ждём вас снова", display.Screen.Message);
        // After the thank-you message the display falls back to idle on its own, showing the
        // establishment title.
        await UntilAsync(display, () => display.Screen.IsIdle);
        Assert.Equal("Кофейня «Берёзка»", display.Screen.Title);

        // Leaving both calls the settings callback and switches the guest device back to Local
        // mode.
        display.LeaveCommand.Execute(null);
        Assert.True(settingsOpened);
        Assert.Equal(CustomerDisplayMode.Local, settings.CustomerDisplayMode);
    });

    /// <summary>Reads the display again until it shows what is awaited (the till publishes after a short debounce).</summary>
    private static async Task UntilAsync(RemoteDisplayViewModel display, Func<bool> shown)
    {
        // Polls every 100 ms, refreshing the display from the server each time, and fails once 10
        // seconds pass without the awaited state.
        for (var waited = 0; !shown(); waited += 100)
        {
            Assert.True(waited < 10_000, "the guest screen did not show the till's state");
            await Task.Delay(100);
            await display.RefreshAsync();
        }
    }
}
