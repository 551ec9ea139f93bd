/*
 * Builds the view model for every tab from the injected stores, links their events, and tracks
 * which tab page and which overlay (Cover) is on screen. Each optional service, such as kitchen
 * tickets, network, outbox, printing or fiscal, adds its subscriptions and timers only when it is
 * passed in, and adds its undo action to _teardown, which Dispose runs. Server change signals from
 * the kitchen-ticket connection build up in LiveUpdates and are applied in one pass after a short
 * debounce timer. Refund tasks are re-read on a worker thread. A table menu or payment screen is
 * shown through Cover, one at a time, and ReleaseCover must run before a new one is assigned so
 * the old one's handlers come off.
 */
namespace EldeVex.Features.Shell;

using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Hall;
using EldeVex.Features.Orders;
using EldeVex.Features.Settings;
using EldeVex.Features.Shift;
using EldeVex.Features.Supplies;

/// <summary>Оболочка с боковым меню — единственное окно приложения.</summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Both exist only when kitchenTickets was passed in; ApplyLive returns at once while either is
    /// null.
    /// </summary>
    private readonly LiveUpdates? _live;
    private readonly DispatcherTimer? _liveTimer;

    /// <summary>Меню перечитываем по таймеру — это редкий резервный путь.</summary>
    private static readonly TimeSpan MenuPollInterval = TimeSpan.FromMinutes(2);

    private readonly ShiftStore _shift;
    private readonly DeviceConfigStore _deviceConfig;
    private readonly MenuCatalogStore _catalog;
    private readonly TableOrderStore _tableOrders;
    private readonly PaymentSettingsStore _paymentSettings;
    private readonly ShiftGateViewModel _shiftGate;
    /// <summary>
    /// Tab to page view model, read by PageFor; the hall entry may be swapped for the shift gate.
    /// </summary>
    private readonly Dictionary<CashierTab, object> _pages;
    private readonly CustomerDisplayService? _customerDisplay;
    private readonly Features.Payment.FiscalCheckout? _fiscalCheckout;
    private readonly Features.Shift.ShiftFiscal? _shiftFiscal;
    /// <summary>
    /// A fiscal strip clicked while a table menu was open; OnMenuClosed replays it once the menu is
    /// gone, then clears it.
    /// </summary>
    private FiscalStrip? _pendingStrip;

    /// <summary>Пауза, за которую сигналы собираются в одно обновление.</summary>
    private static readonly TimeSpan LiveDebounce = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Period of the watchdog timer that renews refund task leases and re-reads the tasks when no
    /// signal arrives.
    /// </summary>
    private static readonly TimeSpan RefundPollInterval = TimeSpan.FromSeconds(30);
    private readonly Core.Fiscal.FiscalServices? _fiscal;
    /// <summary>
    /// Set first in Dispose; posted actions, timer callbacks and SyncRefunds check it, so work
    /// queued before disposal does nothing afterwards.
    /// </summary>
    private bool _disposed;
    private readonly NewOrderAlerter _alerter;
    /// <summary>
    /// Undo actions for subscriptions, timers and owned services, run in insertion order by
    /// Dispose, each inside its own try.
    /// </summary>
    private readonly List<Action> _teardown = new();

    /// <summary>
    /// Each optional parameter left null switches its feature off: no view model, subscription or
    /// timer is created for it, and the matching Has* property reports false.
    /// </summary>
    public ShellViewModel(
        Services.ITableService tableService,
        ShiftStore shift,
        OrdersStore orders,
        SuppliesStore supplies,
        StoreStore store,
        DeviceConfigStore deviceConfig,
        AppSettings settings,
        AuthStore auth,
        MenuCatalogStore catalog,
        TableOrderStore tableOrders,
        PaymentSettingsStore paymentSettings,
        Core.Offline.Connectivity? net = null,
        Core.Offline.Outbox? outbox = null,
        Core.Offline.LocalCache? cache = null,
        UpdateService? updates = null,
        Core.Printing.PrintService? print = null,
        HeartbeatService? heartbeat = null,
        CustomerDisplayService? customerDisplay = null,
        Core.Networking.Endpoints.MenuBoardApi? menuBoardApi = null,
        Core.Printing.KitchenTicketPrinter? kitchenTickets = null,
        InstanceDirectory? instances = null,
        Core.Fiscal.FiscalServices? fiscal = null)
    {
        _shift = shift;
        _deviceConfig = deviceConfig;
        _catalog = catalog;
        _tableOrders = tableOrders;
        _paymentSettings = paymentSettings;
        _customerDisplay = customerDisplay;
        // Фоновую работу гасим в одном месте — в Dispose всё идёт по этому списку.
        if (heartbeat != null) _teardown.Add(heartbeat.Dispose);
        if (customerDisplay != null) _teardown.Add(customerDisplay.Dispose);
        if (kitchenTickets != null) _teardown.Add(kitchenTickets.Dispose);
        _alerter = new NewOrderAlerter(settings, orders);
        if (kitchenTickets != null)
        {
            // Kept in a local so the teardown removes the same delegate that was subscribed.
            Action ring = _alerter.Notify;
            kitchenTickets.WaiterItemsArrived += ring;
            _teardown.Add(() => kitchenTickets.WaiterItemsArrived -= ring);
            // Живое обновление: сигналы копятся и разбираются одним проходом по таймеру.
            var live = _live = new LiveUpdates();
            // Used as a one-shot: ApplyLive stops it on every tick, and arm or a retry starts it
            // again.
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = LiveDebounce };
            _liveTimer = timer;
            timer.Tick += (_, _) => ApplyLive();
            // Posted to the UI thread, where the timer lives. It starts the timer only when it is
            // stopped, so a burst of signals within 400 ms ends in one ApplyLive. It resets
            // Interval because a retry may have left it at LiveRetry.
            Action arm = () => UiThread.Post(() =>
            {
                if (!_disposed && !timer.IsEnabled)
                {
                    timer.Interval = LiveDebounce;
                    timer.Start();
                }
            });
            Action<string, string?, string?> onServerChanged = (type, tableId, source) =>
            {
                // Refund task signals skip the debounce and go straight to a refund re-read,
                // without lease renewal.
                if (type == "fiscal.tasks")
                {
                    SyncRefunds();
                    return;
                }
                // Only signals that LiveUpdates.Note accepts start the timer.
                if (live.Note(type, tableId, source)) arm();
            };
            Action<bool> onResync = reconnected =>
            {
                // Every resync is noted and armed; after a reconnect the refund tasks are also
                // re-read with lease renewal.
                live.NoteResync(reconnected);
                arm();
                if (reconnected) SyncRefunds(renew: true);
            };
            kitchenTickets.ServerChanged += onServerChanged;
            kitchenTickets.ResyncNeeded += onResync;
            // Unsubscribes both handlers and stops the timer; an arm already posted does nothing
            // because _disposed is set by then.
            _teardown.Add(() =>
            {
                kitchenTickets.ServerChanged -= onServerChanged;
                kitchenTickets.ResyncNeeded -= onResync;
                timer.Stop();
            });
        }
        // Needs both the connectivity and the outbox; with either missing, Sync and HasSync stay
        // empty.
        Sync = net != null && outbox != null
            ? new SyncStatusViewModel(net, outbox)
            : null;
        if (updates != null)
        {
            var itemUpdates = new UpdateStatusViewModel(updates);
            Updates = itemUpdates;
            _teardown.Add(itemUpdates.Dispose);
        }
        if (print != null)
        {
            // The section source gets lambdas, not values, so every read sees the catalog's
            // current section names and directory.
            var source = new Settings.Printing.PrinterSectionSource(
                () => catalog.SectionNames,
                () => catalog.SectionDirectory,
                async name => (await catalog.CreateSectionAsync(name)).Title);
            var installedPrinters = new Settings.Printing.PrintersViewModel(print, source);
            Printers = installedPrinters;
            _teardown.Add(installedPrinters.Release);
            var printStatus = new PrintStatusViewModel(print);
            PrintStatus = printStatus;
            _teardown.Add(printStatus.Dispose);
        }
        if (fiscal != null)
        {
            _fiscal = fiscal;
            // Checkout and shift fiscal work exist only with fiscal services. ShiftFiscal gets
            // TableNumbers as a method so it can map table keys to numbers at the moment it needs
            // them.
            _fiscalCheckout = new Features.Payment.FiscalCheckout(
                deviceConfig, catalog, shift, fiscal);
            _shiftFiscal = new Features.Shift.ShiftFiscal(
                _fiscalCheckout, shift, fiscal, TableNumbers);
        }
        Hall = new HallViewModel(tableService, settings) { Sync = Sync };
        // Shift is given a callback that refreshes the device config on demand.
        Shift = new ShiftViewModel(shift, settings, () => deviceConfig.RefreshAsync(), _shiftFiscal);
        _teardown.Add(Shift.Release);
        Orders = new OrdersViewModel(orders, settings);
        Supplies = new SuppliesViewModel(supplies, store, deviceConfig, shift, settings, _shiftFiscal);
        var menuBoard = new MenuBoardSettingsViewModel(deviceConfig, catalog, menuBoardApi);
        FiscalSettingsViewModel? fiscalSettings = null;
        if (fiscal != null)
        {
            fiscalSettings = new FiscalSettingsViewModel(
                fiscal.Registrar, fiscal.Device, deviceConfig, _shiftFiscal);
            _teardown.Add(fiscalSettings.Dispose);
            var refunds = fiscal.Refunds;
            // The notice reads refunds.Tasks through a lambda, so each Invalidate recomputes from
            // the current task list.
            var notice = new FiscalNoticeViewModel(
                deviceConfig, shift, fiscal, TableNumbers,
                source: () => refunds.Tasks);
            notice.Acted += OnFiscalStrip;
            FiscalNotice = notice;
            // Task list changes are posted to the UI thread before the notice is invalidated.
            EventHandler onRefundTasks = (_, _) => UiThread.Post(notice.Invalidate);
            refunds.TasksChanged += onRefundTasks;
            var refundWindow = _shiftFiscal is null ? null : new FiscalRefundViewModel(
                refunds, _shiftFiscal, fiscal.Registrar,
                print is null ? null : print.KickDrawer);
            FiscalRefund = refundWindow;
            System.ComponentModel.PropertyChangedEventHandler onFiscalConfig = (_, e) =>
            {
                // Re-reads refunds when the fiscal flag on the device config changes; SyncRefunds
                // itself returns while checkout is inactive.
                if (e.PropertyName == nameof(DeviceConfigStore.IsFiscat)) SyncRefunds();
            };
            deviceConfig.PropertyChanged += onFiscalConfig;
            // Сторожевой обход: задания перечитываются с продлением, даже если сигнал не пришёл.
            var refundPoll = new DispatcherTimer(
                RefundPollInterval, DispatcherPriority.Background,
                (_, _) => SyncRefunds(renew: true));
            // Undoes the fiscal wiring: handlers first, then timers and the refund window, and
            // finally the refund task store is reset.
            _teardown.Add(() =>
            {
                notice.Acted -= OnFiscalStrip;
                notice.Dispose();
                refunds.TasksChanged -= onRefundTasks;
                deviceConfig.PropertyChanged -= onFiscalConfig;
                refundPoll.Stop();
                refundWindow?.Dispose();
                refunds.Reset();
            });
            // First refund read, made at construction and not left to wait for a signal.
            SyncRefunds();
        }
        Settings = new SettingsViewModel(settings, auth, deviceConfig, _alerter,
            Sync, cache, Updates, Printers, menuBoard, instances, fiscalSettings);
        // The gate's action switches to the shift tab, where the shift can be opened.
        _shiftGate = new ShiftGateViewModel(() => SelectedTab = CashierTab.Shift, settings);
        Hall.TablesLoaded += (tables, serverAuthoritative) =>
        {
            _tableOrders.ApplyLocalCarts(tables, serverAuthoritative);
            // The table list feeds TableNumbers, so the notice is redrawn with current table
            // numbers.
            FiscalNotice?.Invalidate();
            // Только после того как сервер отдал список столов, — иначе «свободный» мог бы
            // оказаться устаревшим и подтолкнуть к лишней загрузке.
            if (serverAuthoritative) _tableOrders.PrefetchAsync(tables);
        };
        // Evaluated on every call, so a permission change in the device config applies without
        // rewiring.
        _tableOrders.CanCancelOrders = () => _deviceConfig.Can("orders.cancel");
        // A payment queued for sending is passed to the shift store as a local payment.
        _tableOrders.PaymentQueued += (_, receipt) => _shift.ApplyLocalPayment(receipt);
        _tableOrders.Warning += message => Hall.ShowNotice(message);
        // Обработчики сохраняем, чтобы при закрытии оболочки открепиться от outbox и net.
        if (outbox != null)
        {
            Action<int> onFlushCompleted = applied =>
            {
                // Reloads only when the flush applied at least one operation and no menu or
                // payment is covering the shell; results are not awaited.
                if (applied > 0 && Cover == null)
                {
                    Hall.LoadCommand.ExecuteAsync(null);
                    Shift.RefreshCommand.ExecuteAsync(null);
                }
            };
            outbox.FlushCompleted += onFlushCompleted;
            _teardown.Add(() => outbox.FlushCompleted -= onFlushCompleted);
            Action<string> onOutboxWarning = message => Hall.ShowNotice(message);
            outbox.Warning += onOutboxWarning;
            _teardown.Add(() => outbox.Warning -= onOutboxWarning);
            _teardown.Add(outbox.Dispose);
        }
        if (net != null)
        {
            Action onBecameOnline = () =>
            {
                // Skipped while the outbox still holds operations or a cover is open; in the first
                // case the FlushCompleted handler reloads once something is applied.
                if (outbox?.HasPending == true || Cover != null) return;
                Hall.LoadCommand.ExecuteAsync(null);
                Shift.RefreshCommand.ExecuteAsync(null);
                _ = _catalog.EnsureLoadedAsync();
            };
            // Сначала досылаем фискальные документы, затем перечитываем задания на возврат.
            Action onFiscalOnline = () =>
            {
                var checkout = _fiscalCheckout;
                if (checkout is { Active: true }) checkout.FlushDocuments();
                SyncRefunds(renew: true);
            };
            net.BecameOnline += onFiscalOnline;
            _teardown.Add(() => net.BecameOnline -= onFiscalOnline);
            net.BecameOnline += onBecameOnline;
            _teardown.Add(() => net.BecameOnline -= onBecameOnline);
            // Polls the menu every two minutes, only while online; the constructor overload starts
            // it, and the teardown stops it.
            var pollTimer = new DispatcherTimer(MenuPollInterval, DispatcherPriority.Background,
                (_, _) => { if (net.IsOnlineNow) _ = _catalog.RefreshAsync(); });
            _teardown.Add(pollTimer.Stop);
        }
        // Built after every tab view model exists; PageFor and OnSelectedTabChanged index it.
        _pages = new Dictionary<CashierTab, object>
        {
            [CashierTab.Hall] = Hall,
            [CashierTab.Orders] = Orders,
            [CashierTab.Shift] = Shift,
            [CashierTab.Supplies] = Supplies,
            [CashierTab.Settings] = Settings,
        };
        // One tab item per enum value, so TabOf always finds the tab it asks for.
        Tabs = new ObservableCollection<TabItemViewModel>(
            Enum.GetValues<CashierTab>().Select(tab => new TabItemViewModel(tab)));
        // Окно открывается сразу, а проверка смены идёт фоном без блокировки.
        // Пока нет ответа — показывается зал, дальше всё решает сервер.
        _currentPage = PageFor(CashierTab.Hall);
        SyncTabSelection();
        if (Sync is { } sync)
        {
            // Операции, отвергнутые сервером, разбирают в настройках: их число — на вкладке.
            TabOf(CashierTab.Settings).Badge = sync.Failed.Count;
            System.Collections.Specialized.NotifyCollectionChangedEventHandler onFailed =
                (_, _) => TabOf(CashierTab.Settings).Badge = sync.Failed.Count;
            sync.Failed.CollectionChanged += onFailed;
            _teardown.Add(() => sync.Failed.CollectionChanged -= onFailed);
        }
        _shift.PropertyChanged += OnShiftChanged;
        Hall.TableOpened += OnTableOpened;
        Hall.TablePaymentRequested += OnTablePaymentRequested;
        // Знак валюты может смениться после ответа сервера — перерисовываем то, где он показан.
        Action onCurrencySignChanged = () => UiThread.Post(ApplyCurrencySign);
        Money.SymbolChanged += onCurrencySignChanged;
        _teardown.Add(() => Money.SymbolChanged -= onCurrencySignChanged);
    }

    /// <summary>
    /// Passes the new currency sign to each screen that shows amounts, including an open payment
    /// cover; does nothing after Dispose.
    /// </summary>
    private void ApplyCurrencySign()
    {
        if (_disposed) return;
        Orders.ApplyCurrencySign();
        Supplies.ApplyCurrencySign();
        (Cover as Features.Payment.PaymentViewModel)?.ApplyCurrencySign();
        FiscalNotice?.Invalidate();
        Settings.Fiscal?.ApplyCurrencySign();
        FiscalRefund?.ApplyCurrencySign();
    }

    /// <summary>Экран поверх оболочки: меню стола или оплата. Гасит боковое меню — оба уводят с кассы.</summary>
    public bool HasCover => Cover != null;

    /// <summary>
    /// Holds the open menu or payment screen, or null; changing it also raises HasCover.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCover))]
    private object? _cover;

    /// <summary>Состояние сети и очереди — null, если оболочку собрали без этих служб (тесты).</summary>
    public SyncStatusViewModel? Sync { get; }
    public bool HasSync => Sync != null;

    /// <summary>Состояние обновления — null, если оболочку собрали без службы обновлений (тесты).</summary>
    public UpdateStatusViewModel? Updates { get; }
    public bool HasUpdates => Updates != null;

    /// <summary>Принтеры; тот же экземпляр, что у раздела «Принтеры» в настройках.</summary>
    public Settings.Printing.PrintersViewModel? Printers { get; }

    public PrintStatusViewModel? PrintStatus { get; }
    public bool HasPrintStatus => PrintStatus != null;

    /// <summary>Напоминания о проблемах с фискализацией — в нижней строке под печатью.</summary>
    public FiscalNoticeViewModel? FiscalNotice { get; }

    public bool HasFiscalNotice => FiscalNotice != null;

    /// <summary>Окно возвратов: открывается, когда задание на возврат нужно решать вручную.</summary>
    public FiscalRefundViewModel? FiscalRefund { get; }

    public bool HasFiscalRefund => FiscalRefund != null;

    public HallViewModel Hall { get; }
    public ShiftViewModel Shift { get; }
    public OrdersViewModel Orders { get; }
    public SuppliesViewModel Supplies { get; }
    public SettingsViewModel Settings { get; }

    public ObservableCollection<TabItemViewModel> Tabs { get; }

    /// <summary>
    /// Changing it runs OnSelectedTabChanged.
    /// </summary>
    [ObservableProperty] private CashierTab _selectedTab;
    [ObservableProperty] private object _currentPage;

    [RelayCommand]
    private void SelectTab(CashierTab tab) => SelectedTab = tab;

    /// <summary>
    /// Order matters: page first, then the selection flags, then the per-tab refresh. Opening
    /// Orders clears its badge. Leaving Supplies, or staying on any other tab, calls
    /// Supplies.Deactivate.
    /// </summary>
    partial void OnSelectedTabChanged(CashierTab value)
    {
        CurrentPage = PageFor(value);
        SyncTabSelection();
        switch (value)
        {
            case CashierTab.Shift:
                Shift.RefreshCommand.ExecuteAsync(null);
                break;
            case CashierTab.Orders:
                Orders.RefreshCommand.ExecuteAsync(null);
                TabOf(CashierTab.Orders).Badge = 0;
                break;
            case CashierTab.Supplies:
                _ = Supplies.ActivateAsync();
                break;
        }
        if (value != CashierTab.Supplies) Supplies.Deactivate();
    }

    /// <summary>Загружает данные вкладок после появления окна.</summary>
    public async Task InitializeAsync()
    {
        // Загрузки идут параллельно, чтобы их таймауты не складывались.
        await Task.WhenAll(
            Hall.LoadCommand.ExecuteAsync(null),
            Shift.RefreshCommand.ExecuteAsync(null),
            _deviceConfig.RefreshAsync(),
            _paymentSettings.RefreshAsync(),
            _catalog.EnsureLoadedAsync());
        // Fiscal checkout start-up runs after the loads finish and is not awaited.
        _ = _fiscalCheckout?.OnStartAsync();
    }

    /// <summary>Страница вкладки: при закрытой смене вместо зала показывается гейт смены.</summary>
    private object PageFor(CashierTab tab)
    {
        // До первой проверки смены страница ещё не подтверждена — показываем зал,
        // а не гейт, иначе при открытой смене первый кадр «мигал» экраном закрытой смены.
        if (tab == CashierTab.Hall && _shift.IsResolved && !_shift.IsOpen) return _shiftGate;
        // Every other tab, and the hall while the shift is open or not yet resolved, maps straight
        // to its page.
        return _pages[tab];
    }

    /// <summary>
    /// Reacts only to IsOpen and IsResolved. Example: the shift closes while the hall is shown;
    /// PageFor now returns the gate, so CurrentPage swaps. On another tab nothing changes until the
    /// hall is selected.
    /// </summary>
    private void OnShiftChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShiftStore.IsOpen) && e.PropertyName != nameof(ShiftStore.IsResolved))
            return;
        // Смена могла закрыться с другого места — сверить право на оплату до нажатия «Оплатить».
        if (e.PropertyName == nameof(ShiftStore.IsOpen)) _deviceConfig.RefreshAsync();
        // The device config refresh above runs on any tab; the page swap only matters when the
        // hall is the selected tab.
        if (SelectedTab != CashierTab.Hall) return;
        var page = PageFor(CashierTab.Hall);
        if (!ReferenceEquals(page, CurrentPage)) CurrentPage = page;
    }

    /// <summary>
    /// Throws if the tab has no item, which cannot happen because Tabs covers every enum value.
    /// </summary>
    private TabItemViewModel TabOf(CashierTab tab) => Tabs.First(t => t.Tab == tab);

    private void SyncTabSelection()
    {
        foreach (var tab in Tabs) tab.IsSelected = tab.Tab == SelectedTab;
    }

    /// <summary>
    /// Обновляет экраны по накопленным сигналам: что именно перечитать, решает план LiveUpdates.
    /// </summary>
    private void ApplyLive()
    {
        // The timer is stopped first, so signals that arrive during the refreshes start a fresh
        // debounce.
        var live = _live;
        var timer = _liveTimer;
        if (live == null || timer == null) return;
        timer.Stop();
        if (_disposed) return;
        // Меню стола обновляется адресно: если открыт другой столик, перезагружать его незачем.
        var menu = Cover as Features.Menu.MenuViewModel;
        // LiveScreen tells the plan what is visible: the open menu's table, whether a cover is
        // shown, whether the hall is busy, and whether Orders or Shift is the selected tab.
        var plan = live.Take(new LiveScreen(
            MenuTableId: menu?.TableServerId,
            HasCover: Cover != null,
            HallBusy: Hall.IsBusy,
            OrdersVisible: SelectedTab == CashierTab.Orders,
            ShiftVisible: SelectedTab == CashierTab.Shift));
        if (plan.Ring)
        {
            _alerter.Notify();
            // Новый заказ гостя ждёт на вкладке заказов, пока её не откроют.
            if (SelectedTab != CashierTab.Orders) TabOf(CashierTab.Orders).Badge++;
        }
        // Gets the same live and timer so a failed hall refresh can queue its own retry.
        if (plan.Hall) _ = RefreshHallAsync(live, timer);
        if (plan.OpenTable && menu != null) menu.RefreshOrderAsync();
        if (plan.Orders) Orders.RefreshCommand.ExecuteAsync(null);
        if (plan.Shift) Shift.RefreshCommand.ExecuteAsync(null);
        if (plan.Retry)
        {
            // План просит повторить — перезапускаем таймер с паузой повтора.
            timer.Interval = LiveRetry;
            timer.Start();
        }
    }

    /// <summary>Пауза перед повторным перечитыванием после неудачи.</summary>
    private static readonly TimeSpan LiveRetry = TimeSpan.FromSeconds(1);

    /// <summary>
    /// On failure, when not disposed and no cover is open, the hall is marked pending again. The
    /// timer is started with LiveRetry unless it is already running, so the next ApplyLive tick
    /// sees the hall again.
    /// </summary>
    private async Task RefreshHallAsync(LiveUpdates live, DispatcherTimer timer)
    {
        if (!await Hall.RefreshFromServerAsync() && !_disposed && Cover == null)
        {
            // Перечитывание не удалось — помечаем зал снова и повторяем по таймеру.
            live.NoteHall();
            if (!timer.IsEnabled)
            {
                timer.Interval = LiveRetry;
                timer.Start();
            }
        }
    }

    /// <summary>
    /// The previous cover is released first. The transfer permission is read once, when the menu
    /// opens. The menu gets Hall.AllTables through a lambda, so it always sees the current list.
    /// </summary>
    private void OnTableOpened(object? sender, TableViewModel table)
    {
        ReleaseCover();
        var menu = new Features.Menu.MenuViewModel(_catalog, _tableOrders, table, () => Hall.AllTables,
            canTransfer: _deviceConfig.Can("orders.transfer"));
        menu.Closed += OnMenuClosed;
        menu.PaymentRequested += OnMenuPaymentRequested;
        menu.Moved += OnMenuMoved;
        Cover = menu;
        _customerDisplay?.ShowOrder(table);
        _ = menu.ActivateAsync();
    }

    /// <summary>
    /// Handled like opening the target table; OnTableOpened releases the menu for the old table
    /// first.
    /// </summary>
    private void OnMenuMoved(object? sender, TableViewModel target)
    {
        // После переноса заказ уже на другом столике — открываем его.
        OnTableOpened(sender, target);
    }

    private void OnTablePaymentRequested(object? sender, TableViewModel table) => OpenPayment(table);

    private void OnMenuPaymentRequested(object? sender, TableViewModel table) => OpenPayment(table);

    /// <summary>
    /// Releases any cover before creating the payment. The discount cap is the open shift's
    /// maximum, or 0 when there is no current shift.
    /// </summary>
    private void OpenPayment(TableViewModel table)
    {
        ReleaseCover();
        var payment = new Features.Payment.PaymentViewModel(_tableOrders, _paymentSettings, table,
            _shift.Current?.MaxDiscountPercent ?? 0,
            _deviceConfig.Acquiring, _fiscalCheckout);
        payment.Closed += OnPaymentClosed;
        Cover = payment;
        _customerDisplay?.ShowPaying(table, payment);
        _ = payment.ActivateAsync();
    }

    /// <summary>
    /// Clears the cover and customer display, shows any error, reloads the hall, and then replays a
    /// strip deferred while the menu was open.
    /// </summary>
    private void OnMenuClosed(object? sender, string? error)
    {
        // Открепляемся по конкретному объекту, который закрылся: к этому моменту
        // Cover может уже указывать на что-то другое.
        if (sender is Features.Menu.MenuViewModel closedMenu) DetachMenu(closedMenu);
        Cover = null;
        _customerDisplay?.Clear();
        if (error != null) Hall.ShowNotice(error);
        Hall.LoadCommand.ExecuteAsync(null);
        var strip = _pendingStrip;
        if (strip != null)
        {
            // Cleared before the replay, so a replay that defers again cannot loop on the same
            // strip.
            _pendingStrip = null;
            OnFiscalStrip(strip);
        }
    }

    /// <summary>
    /// Table key to table number as text, using the invariant culture. When two tables share a key,
    /// the later one wins.
    /// </summary>
    private IReadOnlyDictionary<string, string> TableNumbers()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var table in Hall.AllTables)
            result[TableOrderStore.KeyOf(table)] = table.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Переход по строке фискальных уведомлений: возврат — в окно возвратов, чек стола — в оплату,
    /// смена — на вкладку смены, прочее — в фискальный раздел настроек.
    /// </summary>
    private void OnFiscalStrip(FiscalStrip strip)
    {
        // Ignored while a payment is being processed, so a click cannot pull the shell away
        // mid-payment.
        if (Cover is Features.Payment.PaymentViewModel busy && busy.IsProcessing) return;
        // Окно возвратов открывается поверх, заказ не закрывая.
        if (strip.Kind is FiscalStripKind.Check or FiscalStripKind.CheckResolved && FiscalRefund is { } refund)
        {
            refund.Open(strip.TaskId!);
            return;
        }
        // Пока открыт заказ — сначала закрываем его, переход выполнится после закрытия.
        if (Cover is Features.Menu.MenuViewModel menu)
        {
            _pendingStrip = strip;
            _ = menu.RequestBackCommand.ExecuteAsync(null);
            return;
        }
        // Shift is an alias for UnpaidReceipt: a strip naming a table still in the hall list opens
        // that table's payment.
        if (strip.Kind == FiscalStripKind.Shift && strip.TableId is { } tableId &&
            Hall.AllTables.FirstOrDefault(t => TableOrderStore.KeyOf(t) == tableId) is { } table)
        {
            // Вернуться к оплате открытого стола — ничего не перезапуская.
            if (Cover is Features.Payment.PaymentViewModel payment &&
                TableOrderStore.KeyOf(payment.Table) == tableId) return;
            OpenPayment(table);
            return;
        }
        // Any other destination leaves an open payment screen: it is released, the display is
        // cleared and the hall reloads.
        if (Cover is Features.Payment.PaymentViewModel)
        {
            // Уходим с экрана оплаты, чтобы он не остался поверх другого раздела.
            ReleaseCover();
            Cover = null;
            _customerDisplay?.Clear();
            Hall.LoadCommand.ExecuteAsync(null);
        }
        if (strip.Kind == FiscalStripKind.Shift)
        {
            SelectedTab = CashierTab.Shift;
            return;
        }
        // All remaining kinds open the fiscal section of settings.
        Settings.ShowSection("fiscal");
        SelectedTab = CashierTab.Settings;
    }

    /// <summary>
    /// Перечитывает задания на возврат в фоне; при renew сначала продлевает их аренду.
    /// </summary>
    private void SyncRefunds(bool renew = false)
    {
        // Nothing happens after Dispose, without fiscal services, or while checkout is inactive.
        if (_disposed || _fiscal is not { } fiscal || _fiscalCheckout is not { Active: true }) return;
        // Runs on the thread pool, so the UI thread never waits on the registrar; a failure is
        // only logged, and the next signal or poll tries again.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                if (renew) await fiscal.Refunds.RenewLeasesAsync().ConfigureAwait(false);
                await fiscal.Refunds.RefreshAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AppLog.Warn("fiscal", $"задания на возврат не перечитаны: {e.Message}");
            }
        });
    }

    /// <summary>
    /// Unsubscribes the closed payment, then clears the cover and display and reloads the hall,
    /// whatever the result.
    /// </summary>
    private void OnPaymentClosed(object? sender, PaymentResult receipt)
    {
        if (sender is Features.Payment.PaymentViewModel payment)
            payment.Closed -= OnPaymentClosed;
        Cover = null;
        _customerDisplay?.Clear();
        Hall.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>Отцепляется от экрана, который уходит с оболочки (меню стола или оплата).</summary>
    private void ReleaseCover()
    {
        // Removes handlers and calls Release on the current cover but leaves Cover set; each
        // caller either assigns a new cover or nulls it.
        switch (Cover)
        {
            case Features.Menu.MenuViewModel menu:
                DetachMenu(menu);
                menu.Release();
                break;
            case Features.Payment.PaymentViewModel payment:
                payment.Closed -= OnPaymentClosed;
                payment.Release();
                break;
        }
    }

    /// <summary>
    /// Removes all three menu handlers; OnMenuClosed and ReleaseCover both use it.
    /// </summary>
    private void DetachMenu(Features.Menu.MenuViewModel menu)
    {
        menu.Closed -= OnMenuClosed;
        menu.PaymentRequested -= OnMenuPaymentRequested;
        menu.Moved -= OnMenuMoved;
    }

    /// <summary>
    /// Runs only once. The cover and the shell's own handlers go first, then every teardown action;
    /// a throwing action is logged and the rest still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseCover();
        Cover = null;
        _customerDisplay?.Clear();
        _shift.PropertyChanged -= OnShiftChanged;
        Hall.TableOpened -= OnTableOpened;
        Hall.TablePaymentRequested -= OnTablePaymentRequested;
        foreach (var release in _teardown)
        {
            try { release(); }
            catch (Exception ex) { AppLog.Warn("shell", $"не отписались: {ex.Message}"); }
        }
        _teardown.Clear();
        Supplies.Deactivate();
    }
}
