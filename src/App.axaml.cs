using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Fonts.Inter;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Printing;
using EldeVex.Core.Security;
using EldeVex.Core.Services;
using EldeVex.Features.Auth;
using EldeVex.Features.CustomerDisplay;
using EldeVex.Features.Shell;
using EldeVex.Services;

namespace EldeVex;

public class App : Application
{
    static App()
    {
        // A view model that tidies typed text (money, a code page) sets it back while the box is
        // still writing what was typed, and the box doesn't take a value during its own write: it
        // goes on showing the raw text. Once the write is done, the box reads its bound value
        // again, the caret at the end of a tidied text. Text the binding couldn't take (an empty
        // or non-numeric port) stays as typed, so such a box can be emptied and retyped.
        TextBox.TextChangedEvent.AddClassHandler<TextBox>((box, _) => Dispatcher.UIThread.Post(() =>
        {
            if (DataValidationErrors.GetHasErrors(box)) return;
            var typed = box.Text;
            BindingOperations.GetBindingExpressionBase(box, TextBox.TextProperty)?.UpdateTarget();
            if (box.Text != typed) box.CaretIndex = box.Text?.Length ?? 0;
        }));
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = new AppSettings();
            var auth = new AuthStore(new SecretStore());
            // Учётная запись портала — одна для всех салонов сети, поэтому список салонов
            // строится поверх неё, а не выбирается здесь.
            var instances = new InstanceDirectory(settings, auth, "https://api.galvitec.example");
            var net = new Connectivity(settings);

            var api = new ApiClient(settings, auth, net);
            var printers = new PrinterProfileStore();
            var print = new PrintService(
                printers,
                () => new ReceiptContext(
                    auth.EstablishmentName,
                    settings.CashierName is { Length: > 0 } cashier ? cashier : auth.DeviceName,
                    Money.Symbol),
                printedPath: Path.Combine(AppPaths.DataDirectory, "printed-items.json"));
            var fiscalDevice = new FiscalSettingsStore();
            var fiscalRegistrar = new FiscalRegistrar(fiscalDevice);
            var fiscalGate = new FiscalGate();
            // Листы, которые не успели выйти до перезапуска, помним на диск и печатаем после входа.
            var abandonedPath = Path.Combine(AppPaths.DataDirectory, "print-unfinished.json");
            // Leftovers from the previous run are read before the queue starts recording into the
            // same file, so they are not overwritten first.
            var lostPrints = PrintNotice.AfterRestart(PrintQueue.TakeUnfinished(abandonedPath));
            print.Queue.RememberUnfinishedIn(abandonedPath);
            if (lostPrints is not null) AppLog.Warn("printer", lostPrints);

            ApplyProcessSettings(settings);
            settings.PropertyChanged += (_, e) =>
            {
                // Appearance and logging take effect at once. Other properties, apart from
                // AutoStart, are ignored here.
                if (e.PropertyName is nameof(AppSettings.Appearance) or nameof(AppSettings.VerboseLogging))
                    ApplyProcessSettings(settings);
                // Реестр должен совпасть с тумблером, иначе тумблер лжёт до перезахода.
                else if (e.PropertyName == nameof(AppSettings.AutoStart))
                    AutoStart.Sync(settings.AutoStart);
            };
            // Sync once at start, since the handler above fires only on change.
            AutoStart.Sync(settings.AutoStart);
            AppLog.Info("app", $"старт · сервер {settings.ApiBaseUrl}");
            var updates = new UpdateService(settings, net);
            var pairing = new PairingApi(api, auth, settings, instances);
            var tablesApi = new TablesApi(api);
            var shiftsApi = new ShiftsApi(api);
            var ordersApi = new OrdersApi(api);
            var menuApi = new MenuApi(api);
            var suppliesApi = new SuppliesApi(api);
            var storeApi = new StoreApi(api);
            var paymentSettingsApi = new PaymentSettingsApi(api);
            var syncApi = new SyncApi(api);
            var displayApi = new CustomerDisplayApi(api);
            var menuBoardApi = new MenuBoardApi(api);
            var kitchenTicketsApi = new KitchenTicketsApi(api);
            var fiscalApi = new FiscalApi(api);
            // Logout runs on the UI thread, whatever thread raises the event.
            api.Unauthorized += (_, __) => Dispatcher.UIThread.Post(auth.Logout);

            LocalCache? activeCache = null;
            Outbox? activeOutbox = null;
            KitchenTicketPrinter? activeTickets = null;
            CustomerDisplayService? activeDisplay = null;
            CustomerDisplayBranding? activeBranding = null;
            RootViewModel? root = null;

            // Кэш и очередь лежат в AppData, и имена несут id заведения: сменили заведение —
            // сменилась и папка; вернулись — всё на месте.
            // До подключения имени заведения ещё нет, но кабинет всё равно нужен.
            Func<ShellViewModel> shellFactory = () =>
            {
                var establishmentId = auth.EstablishmentId;
                // A null or empty id maps to the same "unpaired" folder.
                var account = establishmentId is { Length: > 0 } ? establishmentId : "unpaired";
                var cache = new LocalCache(LocalCache.DirectoryFor(account));
                var outbox = new Outbox(shiftsApi, tablesApi, ordersApi, net,
                    Outbox.PathFor(account), syncApi);
                outbox.Load();
                // Устаревшее чистим на фоне, чтобы не задерживать вход в смену.
                var cacheForPrune = cache;
                // Pruning is not awaited; a failure there does not stop the shell from opening.
                _ = Task.Run(() =>
                {
                    var pruned = cacheForPrune.Prune(TimeSpan.FromDays(7));
                    if (pruned > 0) AppLog.Info("cache", $"удалено устаревших файлов: {pruned}");
                });
                activeCache = cache;
                activeOutbox = outbox;
                var heartbeat = new HeartbeatService(syncApi, outbox, net);
                var catalog = new MenuCatalogStore(menuApi, cache, net);
                // The print service always looks dishes up in the catalog of the newest shell.
                print.UseMenu(catalog.DishById);
                // Переименованные разделы меню переносим в профили принтеров.
                catalog.SectionsRenamed += (_, renames) => printers.RenameSections(renames);

                var orders = new TableOrderStore(tablesApi, ordersApi, new ItemChangeLog(), cache, outbox, net, print);

                var paymentPrices = new PaymentSettingsStore(paymentSettingsApi, settings, cache, net);
                // The factory runs again for every new shell, so the previous branding is disposed
                // before a new one replaces it.
                activeBranding?.Dispose();
                var display = new CustomerDisplayService(orders, catalog, settings, auth, displayApi);
                activeDisplay = display;
                activeBranding = new CustomerDisplayBranding(catalog, paymentPrices, auth, settings);
                var kitchenTickets = new KitchenTicketPrinter(kitchenTicketsApi, print,
                    () =>
                    {
                        // Without a device key or a base address there is no socket address, and
                        // null is returned.
                        if (auth.DeviceKey is not { Length: > 0 } key || settings.BaseUri is not { } realtimeBase)
                            return null;
                        try
                        {
                            return ApiConfig.WebSocketUrl(realtimeBase, key);
                        }
                        catch (Exception ex)
                        {
                            // A malformed address is logged and treated like a missing one.
                            AppLog.Debug("printer", $"адрес сокета: {ex.Message}");
                            return null;
                        }
                    }, net,
                    KitchenTicketPrinter.LedgerPathFor(account));
                kitchenTickets.Start();
                activeTickets = kitchenTickets;

                var shell = new ShellViewModel(
                    new HttpTableService(tablesApi, cache, outbox, net),
                    new ShiftStore(shiftsApi, cache, outbox, net),
                    new OrdersStore(ordersApi, cache, net),
                    new SuppliesStore(suppliesApi),
                    new StoreStore(storeApi),
                    new DeviceConfigStore(storeApi, settings,
                        EldeVex.Core.Fiscal.FiscalFiles.ConfigPathFor(account)),
                    settings,
                    auth,
                    catalog,
                    orders,
                    paymentPrices,
                    net,
                    outbox,
                    cache,
                    updates,
                    print,
                    heartbeat,
                    display,
                    menuBoardApi,
                    kitchenTickets,
                    instances,
                    new FiscalServices(
                        fiscalDevice, fiscalRegistrar, fiscalGate,
                        EldeVex.Core.Fiscal.FiscalFiles.JournalPathFor(account), fiscalApi));
                // The lost-prints notice is shown only in the first shell built after start;
                // clearing it keeps later shells from repeating it.
                if (lostPrints is not null)
                {
                    shell.Hall.ShowNotice(lostPrints);
                    lostPrints = null;
                }
                // The flush is started but not awaited, so the shell returns without waiting for
                // the network.
                _ = outbox.FlushAsync();
                return shell;
            };

            Func<object> remoteDisplayFactory = () => new RemoteDisplayViewModel(
                displayApi,
                settings,
                auth,
                activeBranding ?? throw new InvalidOperationException("Экран гостя запрошен без оболочки смены."),
                () =>
                {
                    if (root?.Content is ShellViewModel shell)
                        shell.SelectedTab = CashierTab.Settings;
                });
            root = new RootViewModel(auth, new PairingViewModel(pairing, instances), shellFactory, settings, remoteDisplayFactory);

            net.Start();
            CrashGuard.FlushState = () =>
            {
                printers.Flush();
                print.FlushState();
                print.Queue.FlushUnfinished();
                activeTickets?.FlushState();
                // Заметки на диск — последнее, чем прощается процесс: иначе терялось всё,
                // что заметки держали в памяти.
                var writes = new List<Task>();
                // Only the outbox and cache of the current shell are flushed; earlier ones are no
                // longer referenced.
                if (activeOutbox is { } outbox)
                    writes.Add(outbox.FlushToDiskAsync());
                if (activeCache is { } cache)
                    writes.Add(cache.FlushAsync());
                if (writes.Count > 0)
                {
                    // The wait is capped at three seconds so a stuck write cannot hang exit; a
                    // failed write surfaces here and is only logged.
                    try { Task.WhenAll(writes).Wait(TimeSpan.FromSeconds(3)); }
                    catch (Exception ex) { AppLog.Warn("app", $"не дождались записи при выходе: {ex.Message}"); }
                }
            };
            CrashGuard.InstallDispatcherHook();
            if (CrashGuard.StartedAfterCrash)
                AppLog.Warn("app", "касса перезапущена после сбоя — состояние поднято с диска");
            // Требование установщика: до подмены файлов никакого процесса из папки не остаётся.
            updates.RequestShutdown = () => Dispatcher.UIThread.Post(() => desktop.Shutdown());
            // Пока в очереди печати остались листы, выход придерживаем — но не чаще раза в минуту.
            var exitWarnedAt = DateTimeOffset.MinValue;
            // Holds exit at most once a minute: a warning at 12:00:00 holds that close, but a
            // second close at 12:00:30 goes through.
            bool ShouldHoldExit()
            {
                if (DateTimeOffset.Now - exitWarnedAt < TimeSpan.FromMinutes(1))
                    return false;
                var status = (root?.Content as ShellViewModel)?.PrintStatus;
                // With no shell open, or nothing the print status warns about, exit is never held.
                if (status is null || !status.WarnBeforeExit())
                    return false;
                exitWarnedAt = DateTimeOffset.Now;
                AppLog.Warn("app", "выход придержан: в очереди печати остались листы");
                return true;
            }
            // The updater shuts the process down only when exit is not held.
            updates.MayShutdown = () => !ShouldHoldExit();
            desktop.ShutdownRequested += (_, __) =>
            {
                // State is flushed before the update is applied and the network is disposed.
                CrashGuard.FlushState?.Invoke();
                updates.ApplyOnExit();
                updates.Dispose();
                net.Dispose();
                AppLog.Info("app", "выход");
                AppLog.Flush();
            };
            var window = new MainWindow { DataContext = root };
            window.AttachSettings(settings);
            // Вывод на экран гостя держим только внутри смены кассира.
            ExternalDisplayManager? externalDisplay = null;
            var followDisplayLifecycle = () =>
            {
                // The external display is torn down on every change of root content and rebuilt
                // only when a shell with a display and branding is showing.
                externalDisplay?.Dispose();
                externalDisplay = null;
                if (root.Content is ShellViewModel && activeDisplay is { } display
                                                   && activeBranding is { } branding)
                    externalDisplay = new ExternalDisplayManager(window, settings, display, branding);
            };
            root.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RootViewModel.Content))
                    followDisplayLifecycle();
            };
            // Run once now, because PropertyChanged fires only on later changes.
            followDisplayLifecycle();
            window.ConfirmClose = async () =>
            {
                // Даём очереди печати до двух секунд дойти до принтера.
                for (var waited = 0; waited < 2000 && print.Queue.State.Pending > 0; waited += 100)
                    await Task.Delay(100);
                return !ShouldHoldExit();
            };
            // Перед закрытием окна отдаём неотправленное из очереди операций.
            window.DrainBeforeClose = () =>
            {
                // Drain only when the outbox has pending work, and give up after five seconds.
                if (activeOutbox is { HasPending: true } outbox)
                    return outbox.DrainAsync(TimeSpan.FromSeconds(5));
                return Task.CompletedTask;
            };
            desktop.MainWindow = window;
        }

        // Called for every lifetime kind, not just desktop.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Настройки, действующие на весь процесс: тема оформления и подробный журнал диагностики.
    /// Применяются и при запуске, и при каждой смене настройки.
    /// </summary>
    private void ApplyProcessSettings(AppSettings settings)
    {
        RequestedThemeVariant = settings.Appearance.ToThemeVariant();
        AppLog.Verbose = settings.VerboseLogging;
    }
}
