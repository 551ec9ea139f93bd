/*
 * Drives the settings page's view models against a started Till, and for the fiscal card against a
 * FiscalStand as well. It checks both the page's state and what the till's services end up
 * holding. Each test runs inside UiSession.RunAsync, starts its own Till with await using so it is
 * disposed at the end, and builds from the till's services only the view models it needs. One test
 * renders SettingsView in a window and drives it through its controls. The fiscal test polls with
 * Until because closing the shift after confirmation finishes in the background.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using EldeVex.Core.Models;
using System.Text.Json;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Printing;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;
using EldeVex.Features.Settings.Printing;
using EldeVex.Features.Shell;
using EldeVex.Tests.DesignSystem;
using EldeVex.Features.Payment;
using EldeVex.Features.Settings;
using EldeVex.Features.Shift;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The settings page's jobs against the backend and register stand-ins.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Walks the address field through three inputs in order. An address without a scheme is
    /// rejected and leaves ApiBaseUrl untouched. An unreachable address with a trailing slash is
    /// applied but fails the check. The till's own address, padded with spaces and a slash, is
    /// applied and answers.
    /// </summary>
    [Fact]
    public Task Server_address_must_be_http_and_an_applied_one_is_checked_against_the_server() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        var page = new SettingsViewModel(till.Settings, till.Auth, till.Config,
            new NewOrderAlerter(till.Settings, till.OrderList), instances: till.Instances);
        // Kept to prove that the rejected input never reached the settings.
        var before = till.Settings.ApiBaseUrl;

        page.ServerAddress = "api.example.ru";
        page.ApplyServerAddressCommand.Execute(null);
        Assert.Equal("Нужен адрес вида https://api.example.ru", page.ServerAddressError);
        Assert.Equal(before, till.Settings.ApiBaseUrl);

        // Even though the check against this address ends with ConnectionOk false, the value is
        // stored without its trailing slash and the page stops being dirty, so applying and
        // checking are separate outcomes.
        var dead = Till.DeadAddress();
        page.ServerAddress = dead + "/";
        page.ApplyServerAddressCommand.Execute(null);
        await page.CheckConnectionCommand.ExecuteAsync(null);
        Assert.Null(page.ServerAddressError);
        Assert.Equal(dead, till.Settings.ApiBaseUrl);
        Assert.False(page.IsServerAddressDirty);
        Assert.False(page.ConnectionOk);

        // Leading and trailing spaces and the slash are all stripped before the stored value is
        // compared with till.Address.
        page.ServerAddress = $" {till.Address}/ ";
        page.ApplyServerAddressCommand.Execute(null);
        await page.CheckConnectionCommand.ExecuteAsync(null);
        Assert.Equal(till.Address, till.Settings.ApiBaseUrl);
        // ConnectionStatus is passed as the failure message, so a failed check reports its own
        // reason.
        Assert.True(page.ConnectionOk, page.ConnectionStatus);
        // The status ends with the measured round trip in whole milliseconds.
        Assert.Matches(@"^Сервер отвечает · \d+ мс$", page.ConnectionStatus);
    });

    /// <summary>
    /// Seeds outbox.json with one rejected operation before the page is built, so the offline-data
    /// section has a row to show and remove. The print service gets a profile store with a null
    /// path and empty printer sources, so the printers section builds without saved printers.
    /// </summary>
    [Fact]
    public Task Settings_page_shows_its_sections_saves_a_tapped_appearance_and_removes_a_refused_operation() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // An operation the server refused for good, left from an earlier run.
        File.WriteAllText(Path.Combine(till.Folder, "outbox.json"), JsonSerializer.Serialize(
            new Outbox.OutboxFile { Rejected = [new OutboxOperation { Kind = OutboxKind.PayOrder, Title = "Стол 5", LastError = "Смена закрыта" }] },
            AppJsonContext.Default.OutboxFile));
        // Load must run after the file is written, since the outbox reads the rejected operation
        // from that file.
        till.Outbox.Load();
        var print = new PrintService(new PrinterProfileStore(path: null), () => ReceiptContext.Empty);
        var page = new SettingsViewModel(till.Settings, till.Auth, till.Config,
            new NewOrderAlerter(till.Settings, till.OrderList),
            sync: new SyncStatusViewModel(till.Net, till.Outbox), cache: till.Cache,
            printers: new PrintersViewModel(print, new PrinterSectionSource(() => [], () => [], null)),
            menuBoard: new MenuBoardSettingsViewModel(till.Config, till.Menu, new MenuBoardApi(till.Api)),
            instances: till.Instances);

        // The window is created, inspected and closed within the UI session, where Avalonia
        // controls have to be touched.
        UiSession.Run(() =>
        {
            var window = new Window { Width = 900, Height = 700, Content = new SettingsView { DataContext = page } };
            window.Show();
            // UpdateLayout builds the view's visual tree, so GetVisualDescendants finds the text
            // blocks.
            window.UpdateLayout();
            // Collected into a set, so Superset checks the section headers regardless of their
            // order or of repeated texts.
            var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToHashSet();
            Assert.Superset(new HashSet<string?> { "Оформление", "Экран гостя", "Меню на ТВ", "Принтеры", "Журнал", "Офлайн-данные" }, texts);
            // A refused operation still listed is not "all sent".
            Assert.Contains("Сервер не принял 1 операцию", texts);

            var dark = window.GetVisualDescendants().OfType<RadioButton>().Single(r => Equals(r.Content, "Тёмное"));
            // Invoking the radio button's own command with its own parameter tests the view's
            // binding, not only the view model.
            dark.Command!.Execute(dark.CommandParameter);
            Assert.Equal(AppAppearance.Dark, till.Settings.Appearance);
            Assert.True(dark.IsChecked);

            // The refused operation is a row of the offline-data section until it is removed.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Смена закрыта");
            var remove = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Убрать"));
            // Failed is empty afterwards, which shows the row's command reached the outbox itself.
            remove.Command!.Execute(remove.CommandParameter);
            Assert.Empty(till.Outbox.Failed);

            // The printer editor opens over the page, built in code against its model.
            page.Printers!.AddCommand.Execute(null);
            window.UpdateLayout();
            var editor = window.GetVisualDescendants().OfType<PrinterEditorView>().Single();
            Assert.Contains(editor.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Кириллица");
            window.Close();
        });
    });

    /// <summary>
    /// Save starts disabled because nothing has been edited, and Revert restores the loaded title.
    /// The saved title is trimmed, and a rotation of 29.6 seconds is stored as 30. The Deactivate
    /// and Activate cycle then shows that the page reloads the saved values.
    /// </summary>
    [Fact]
    public Task Menu_board_edits_stay_dirty_until_saved_and_the_server_keeps_what_was_saved() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // Config and menu are loaded first, because Activate fills the board and its Categories
        // from them.
        await till.Config.RefreshAsync();
        await till.Menu.EnsureLoadedAsync();
        var api = new MenuBoardApi(till.Api);
        var board = new MenuBoardSettingsViewModel(till.Config, till.Menu, api);
        board.Activate();
        Assert.True(board.CanEdit);
        Assert.False(board.SaveCommand.CanExecute(null));

        var title = board.Title;
        board.Title = "Завтраки";
        Assert.True(board.IsDirty);
        board.RevertCommand.Execute(null);
        Assert.Equal(title, board.Title);
        Assert.False(board.IsDirty);

        board.Title = " Завтраки ";
        // The server's answer below shows this value stored as 30.
        board.RotateSec = 29.6;
        var category = board.Categories[0];
        board.ToggleCategoryCommand.Execute(category);
        // The summary counts the selected categories against all of them: here 1 toggled out of
        // Categories.Count.
        Assert.Equal($"Выбрано 1 из {board.Categories.Count}", board.CategoriesSummary);
        await board.SaveCommand.ExecuteAsync(null);

        Assert.Null(board.Error);
        Assert.False(board.IsDirty);
        var stored = await api.GetAsync();
        Assert.Equal("Завтраки", stored.Title);
        Assert.Equal(30, stored.RotateSec);
        Assert.Equal([category.Id], stored.CategoryIds);
        // The device's config follows, so coming back to the page does not undo the save.
        board.Deactivate();
        board.Activate();
        Assert.Equal("Завтраки", board.Title);
        Assert.False(board.IsDirty);
    });

    /// <summary>
    /// The seed lacks the settings.edit right, so the board opens read-only but still has a URL.
    /// The toggle leaves the category unselected, and Save stays disabled even after a title is
    /// typed.
    /// </summary>
    [Fact]
    public Task Menu_board_without_the_owners_right_is_read_only() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync(seed: Till.SeedWithout("settings.edit"));
        await till.Config.RefreshAsync();
        await till.Menu.EnsureLoadedAsync();
        var board = new MenuBoardSettingsViewModel(till.Config, till.Menu, new MenuBoardApi(till.Api));
        board.Activate();

        Assert.True(board.IsReadOnly);
        Assert.True(board.HasUrl);
        board.ToggleCategoryCommand.Execute(board.Categories[0]);
        board.Title = "Завтраки";
        Assert.False(board.Categories[0].IsSelected);
        Assert.False(board.SaveCommand.CanExecute(null));
    });

    /// <summary>
    /// The card shares the stand's services with ShiftFiscal, so each shift command is also checked
    /// against stand.State["shiftStatus"] on the register side. Closing the shift and forgetting
    /// the register both go through a confirmation that AcceptConfirmCommand completes.
    /// </summary>
    [Fact]
    public Task Fiscal_card_checks_the_register_opens_and_closes_its_shift_and_forgets_it() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await using var stand = await FiscalStand.StartAsync();
        await till.Config.RefreshAsync();
        var fiscal = stand.Services;
        var shift = new ShiftFiscal(new FiscalCheckout(till.Config, till.Menu, till.Shift, fiscal), till.Shift, fiscal,
            () => new Dictionary<string, string>());
        using var card = new FiscalSettingsViewModel(fiscal.Registrar, fiscal.Device, till.Config, shift);
        Assert.True(card.IsVisible);

        // Check must come first: the shift controls and the closed state are asserted only after
        // it has read the register.
        await card.CheckCommand.ExecuteAsync(null);
        Assert.False(card.HasFailure, card.FailureText);
        Assert.NotEmpty(card.Facts);
        Assert.True(card.HasShiftControls);
        Assert.True(card.IsFrShiftClosed);

        await card.OpenShiftCommand.ExecuteAsync(null);
        Assert.True(card.IsFrShiftOpen, card.ShiftMessage);
        Assert.True(stand.State["shiftStatus"]!.GetValue<bool>());

        // Close only raises the confirmation. The shift closes after AcceptConfirm, in the
        // background, hence the wait with Until.
        card.CloseShiftCommand.Execute(null);
        Assert.True(card.IsConfirmOpen);
        card.AcceptConfirmCommand.Execute(null);
        // Both conditions are awaited, so the stand's state is read only once the card reports
        // that the close has finished.
        await Until(() => card.IsFrShiftClosed && !card.HasShiftBusy);
        Assert.False(stand.State["shiftStatus"]!.GetValue<bool>());

        // Forget also asks for confirmation, and accepting it clears both the saved address and
        // the device profile.
        card.ForgetCommand.Execute(null);
        card.AcceptConfirmCommand.Execute(null);
        Assert.False(card.HasSavedAddress);
        Assert.Null(fiscal.Device.Profile);
    });

    /// <summary>
    /// Polls the condition every 20 ms and throws TimeoutException once the count passes 10 000.
    /// The count adds the nominal delay rather than the elapsed time, so a slow run can wait longer
    /// in real time.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }
}
