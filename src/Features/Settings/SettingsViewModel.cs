/*
 * Backs the register's settings page. Most setting properties read and write straight through to
 * the shared AppSettings or AuthStore. While the page is shown, Activate subscribes to their
 * change events and to AppLog so bound values stay current, and Deactivate undoes those
 * subscriptions, cancels a running connection probe and hides the confirmation prompt. Destructive
 * actions share one confirmation slot: RequestConfirm stores the action and AcceptConfirm runs it.
 * Short status messages come from per-section flash helpers that clear themselves after a delay
 * unless a newer message has replaced them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Services;
using EldeVex.DesignSystem;
using EldeVex.Features.Settings.Printing;
using EldeVex.Features.Shell;

namespace EldeVex.Features.Settings;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The shared settings object. The pass-through properties read and write it directly, so
    /// nothing is cached here except the server address being edited.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AuthStore _auth;
    private readonly DeviceConfigStore _deviceConfig;
    private readonly NewOrderAlerter _alerter;
    /// <summary>
    /// Null when no offline cache was supplied, which makes ResetOfflineData do nothing.
    /// </summary>
    private readonly LocalCache? _cache;
    /// <summary>
    /// Optional; when null, DefaultServerAddress falls back to the built-in address.
    /// </summary>
    private readonly InstanceDirectory? _instances;

    /// <summary>
    /// The single action waiting on the confirmation prompt. A new RequestConfirm replaces it, and
    /// CancelConfirm drops it.
    /// </summary>
    private Action? _pendingConfirm;
    /// <summary>
    /// Owns the timeout and cancellation of the current connection probe. It is replaced on every
    /// check and nulled on Deactivate; the probe compares its own token against this one to tell
    /// whether it is still the latest.
    /// </summary>
    private CancellationTokenSource? _probeCts;

    /// <summary>
    /// Generation counters, one per feedback area. Each flash increments its counter and clears its
    /// message only if the counter has not moved while it waited.
    /// </summary>
    private int _logFeedbackToken;
    private int _cacheFeedbackToken;
    private int _syncFeedbackToken;
    private int _supportFeedbackToken;

    /// <summary>
    /// How long a feedback message stays visible before it clears itself.
    /// </summary>
    private static readonly TimeSpan FeedbackLifetime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Passed as the probe's CancellationTokenSource delay; the timeout message prints its whole
    /// seconds.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

    public SettingsViewModel(
        AppSettings settings,
        AuthStore auth,
        DeviceConfigStore deviceConfig,
        NewOrderAlerter alerter,
        SyncStatusViewModel? sync = null,
        LocalCache? cache = null,
        UpdateStatusViewModel? updates = null,
        PrintersViewModel? printers = null,
        MenuBoardSettingsViewModel? menuBoard = null,
        InstanceDirectory? instances = null,
        FiscalSettingsViewModel? fiscal = null)
    {
        // Only the optional section models and the two stores may be null; the Has* flags report
        // which sections exist.
        _settings = settings;
        _auth = auth;
        _deviceConfig = deviceConfig;
        _alerter = alerter;
        _cache = cache;
        _instances = instances;

        Sync = sync;
        Updates = updates;
        Printers = printers;
        MenuBoard = menuBoard;
        Fiscal = fiscal;

        AppearanceOptions = new ObservableCollection<AppearanceOptionViewModel>(
            Enum.GetValues<AppAppearance>().Select(value => new AppearanceOptionViewModel(value)));
        // Marks the option that matches the stored appearance, so the list shows a selection
        // before the first Activate.
        SyncAppearanceSelection();

        CustomerDisplayModeOptions = new ObservableCollection<CustomerDisplayModeOptionViewModel>(
            Enum.GetValues<CustomerDisplayMode>().Select(value => new CustomerDisplayModeOptionViewModel(value)));
        SyncCustomerDisplaySelection();

        // Seeds the backing fields directly, without raising change notifications, because nothing
        // is bound yet during construction.
        _serverAddress = settings.ApiBaseUrl;
        _logCount = AppLog.Count;

        // Computed once, because the assembly version and OS description do not change while the
        // process runs.
        VersionText = ReadVersion();
        SystemText = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
    }

    /// <summary>Заглушки буфера и оболочки вместо Avalonia, чтобы обмен журнала
    /// и «Открыть папку» тестировались без поднятого окна.</summary>
    public Func<string, Task<bool>>? CopyText { get; set; }
    public Func<string, Task<bool>>? OpenFolder { get; set; }

    public bool IsPaired => _auth.IsPaired;
    /// <summary>
    /// Each auth value goes through Fallback, so an unpaired device shows "—" instead of an empty
    /// line.
    /// </summary>
    public string DeviceName => Fallback(_auth.DeviceName);
    public string EstablishmentName => Fallback(_auth.EstablishmentName);
    public string DeviceId => Fallback(_auth.DeviceId);

    [RelayCommand]
    private void Logout()
    {
        // Only the confirmed action unpairs the device; cancelling the prompt leaves auth
        // untouched.
        RequestConfirm(
            "Отвязать кассу?",
            "Касса вернётся на экран ввода кода. Заказы и смена остаются на сервере, привязать устройство заново можно в любой момент из админки.",
            "Отвязать",
            () =>
            {
                AppLog.Info("auth", "касса отвязана вручную из настроек");
                _auth.Logout();
            });
    }

    #region Оформление

    public ObservableCollection<AppearanceOptionViewModel> AppearanceOptions { get; }

    public AppAppearance Appearance
    {
        get => _settings.Appearance;
        // The write goes to AppSettings; this page learns of it through OnSettingsChanged, which
        // re-raises Appearance and updates the option selection.
        set => _settings.Appearance = value;
    }

    [RelayCommand]
    private void SelectAppearance(AppearanceOptionViewModel option) => Appearance = option.Appearance;

    public bool FullScreen
    {
        get => _settings.FullScreen;
        set => _settings.FullScreen = value;
    }

    public bool AutoStart
    {
        get => _settings.AutoStart;
        set => _settings.AutoStart = value;
    }

    /// <summary>
    /// Fully qualified because the AutoStart property on this class hides the AutoStart type's
    /// name.
    /// </summary>
    public bool IsAutoStartSupported => EldeVex.Core.Services.AutoStart.IsSupported;

    #endregion

    #region Звук

    public bool SoundOnNewOrder
    {
        get => _settings.SoundOnNewOrder;
        set => _settings.SoundOnNewOrder = value;
    }

    [RelayCommand]
    private void TestSound() => _alerter.Play();

    #endregion

    #region Дисплей гостя

    public ObservableCollection<CustomerDisplayModeOptionViewModel> CustomerDisplayModeOptions { get; }

    public CustomerDisplayMode CustomerDisplayMode
    {
        get => _settings.CustomerDisplayMode;
        set => _settings.CustomerDisplayMode = value;
    }

    public bool IsCustomerDisplayBroadcast => CustomerDisplayMode == CustomerDisplayMode.Broadcast;
    public bool IsCustomerDisplayRemote => CustomerDisplayMode == CustomerDisplayMode.Display;

    /// <summary>Имя, под которым касса анонсируется на локальной сети.</summary>
    public string CustomerDisplaySourceName
    {
        get
        {
            // Priority order: paired register name, then the trimmed DeviceLabel, then the OS
            // machine name. For example, an unpaired device with the label "  Bar " announces
            // itself as "Bar".
            var register = _auth.DeviceName;
            if (!string.IsNullOrEmpty(register)) return register;

            var label = _settings.DeviceLabel;
            if (!string.IsNullOrEmpty(label) && !string.IsNullOrWhiteSpace(label)) return label.Trim();

            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Display splits on whether a source register has been chosen. The discard arm covers every
    /// remaining mode value, the second-monitor case.
    /// </summary>
    public string CustomerDisplayStatusText => CustomerDisplayMode switch
    {
        CustomerDisplayMode.Off =>
            "Экран гостя выключен: ни второй монитор, ни другие устройства заказ не показывают.",
        CustomerDisplayMode.Broadcast =>
            $"Касса публикует заказ как «{CustomerDisplaySourceName}». На планшете или ПК у гостя выберите режим «Это устройство — экран гостя» и эту кассу в списке.",
        CustomerDisplayMode.Display when !string.IsNullOrEmpty(_settings.CustomerDisplaySourceName) =>
            $"Показывается заказ кассы «{_settings.CustomerDisplaySourceName}». Выйти из режима — тройной клик или удержание 2 с в углу экрана.",
        CustomerDisplayMode.Display =>
            "Касса-источник пока не выбрана. Выйти из режима — тройной клик или удержание 2 с в углу экрана.",
        _ => "Экран гостя появится на втором мониторе сам, как только Windows его увидит, и закроется, когда монитор отключат."
    };

    [RelayCommand]
    private void SelectCustomerDisplayMode(CustomerDisplayModeOptionViewModel option)
        => CustomerDisplayMode = option.Mode;

    #endregion

    #region Меню-борд

    public MenuBoardSettingsViewModel? MenuBoard { get; }

    public bool HasMenuBoard => MenuBoard is not null;

    #endregion

    #region Печать

    public PrintersViewModel? Printers { get; }

    public bool HasPrinting => Printers is not null;

    #endregion

    #region Фискализация

    public FiscalSettingsViewModel? Fiscal { get; }

    #endregion

    #region Журнал

    public bool VerboseLogging
    {
        get => _settings.VerboseLogging;
        set => _settings.VerboseLogging = value;
    }

    public string VerboseHelper => VerboseLogging
        ? "Логирование активно — все запросы к серверу пишутся в буфер (последние 1000 строк) и в файл."
        : "Включите при проблеме: заказ потерян, касса не видит сервер. Повторите действие и нажмите «Скопировать журнал» — текст вставьте в чат поддержки. На скорость кассы не влияет.";

    /// <summary>
    /// A change to the count refreshes the text and HasLogEntries, and re-evaluates CanExecute of
    /// Copy and Clear, so both buttons disable once the log is empty.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LogCountText), nameof(HasLogEntries)), NotifyCanExecuteChangedFor(nameof(CopyLogCommand), nameof(ClearLogCommand))]
    private int _logCount;

    /// <summary>
    /// Plural.Pick selects the noun form from the three supplied for the count.
    /// </summary>
    public string LogCountText => $"{LogCount} {Plural.Pick(LogCount, "запись", "записи", "записей")}";
    public bool HasLogEntries => LogCount > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogFeedback))]
    private string? _logFeedback;
    public bool HasLogFeedback => LogFeedback is not null;

    public string LogFilePath => AppLog.FilePath;

    [RelayCommand(CanExecute = nameof(HasLogEntries))]
    private async Task CopyLogAsync()
    {
        var text = AppLog.Export(BuildLogHeader());
        // The && short-circuits, so when no clipboard delegate is wired the delegate is not called
        // and the failure message is shown.
        var copied = CopyText is not null && await CopyText(text);

        await FlashLogFeedbackAsync(copied
            ? $"Скопировано · {LogCountText}"
            : "Не удалось скопировать — откройте папку журнала");
    }

    [RelayCommand]
    private async Task OpenLogFolderAsync()
    {
        // GetDirectoryName returns null for a root or empty path; the data directory is used then.
        // CreateDirectory ensures the folder exists before the shell is asked to open it.
        var folder = Path.GetDirectoryName(AppLog.FilePath) ?? AppPaths.DataDirectory;
        Directory.CreateDirectory(folder);

        var opened = OpenFolder is not null && await OpenFolder(folder);
        if (!opened)
        {
            await FlashLogFeedbackAsync("Не удалось открыть папку журнала");
        }
    }

    [RelayCommand(CanExecute = nameof(HasLogEntries))]
    private void ClearLog()
    {
        // Clearing happens only on acceptance. The prompt text asks the user to copy the log
        // first, because clearing removes both the memory buffer and the file.
        RequestConfirm(
            "Очистить журнал?",
            "Удалятся записи в памяти и файл журнала на диске. Если разбираете проблему с поддержкой — сначала скопируйте журнал.",
            "Очистить",
            () =>
            {
                AppLog.Clear();
                // Re-read rather than set to zero; this also disables Copy and Clear through the
                // LogCount notifications.
                LogCount = AppLog.Count;
                // Discarded task: the confirm action is synchronous, and the flash finishes on its
                // own.
                _ = FlashLogFeedbackAsync("Журнал очищен");
            });
    }

    private async Task FlashLogFeedbackAsync(string text)
    {
        // Example: message A takes token 1 at t=0 and message B takes token 2 at t=1. At t=3 A's
        // delay ends, but 1 no longer equals 2, so B stays until its own delay ends at t=4.
        var token = ++_logFeedbackToken;
        LogFeedback = text;

        await Task.Delay(FeedbackLifetime);
        if (token == _logFeedbackToken) LogFeedback = null;
    }

    #endregion

    #region Синхронизация

    public SyncStatusViewModel? Sync { get; }
    public bool HasSync => Sync is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSyncFeedback))]
    private string? _syncFeedback;
    public bool HasSyncFeedback => SyncFeedback is not null;

    [RelayCommand]
    private void ResetOfflineData()
    {
        // Silently unavailable when either the cache or the sync status is missing.
        if (_cache is null || Sync is null) return;

        // The offline and pending-queue checks run when the button is pressed, not again when the
        // prompt is accepted.
        if (Sync.IsOffline)
        {
            _ = FlashSyncFeedbackAsync("Без связи сбрасывать нельзя: касса работает по этим данным");
            return;
        }

        if (Sync.PendingCount > 0)
        {
            _ = FlashSyncFeedbackAsync("Сначала дождитесь отправки очереди");
            return;
        }

        RequestConfirm(
            "Сбросить офлайн-данные?",
            "Снимки зала, меню, смены и заказов на этой кассе будут стёрты и перечитаны с сервера. Очередь отправки не затрагивается.",
            "Сбросить",
            () =>
            {
                AppLog.Info("cache", "офлайн-данные сброшены вручную из настроек");
                // Not awaited: the confirm action is synchronous, so the clear runs in the
                // background and the feedback appears at once.
                _ = _cache.ClearAsync();
                _ = FlashSyncFeedbackAsync("Сброшено — данные перечитаются с сервера");
            });
    }

    private async Task FlashSyncFeedbackAsync(string text)
    {
        var token = ++_syncFeedbackToken;
        SyncFeedback = text;

        await Task.Delay(FeedbackLifetime);
        if (token == _syncFeedbackToken) SyncFeedback = null;
    }

    #endregion

    #region Обновление

    public UpdateStatusViewModel? Updates { get; }
    public bool HasUpdates => Updates is not null;

    #endregion

    #region Кеш картинок

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCacheFeedback))]
    private string? _cacheFeedback;
    public bool HasCacheFeedback => CacheFeedback is not null;

    [RelayCommand]
    private async Task ClearCacheAsync()
    {
        // Read before clearing so the message can report how many images were removed; zero gives
        // the "already empty" text.
        var removed = RemoteImage.CachedCount;
        RemoteImage.ClearCache();

        // Same generation check as FlashLogFeedbackAsync, written inline for the cache area.
        var token = ++_cacheFeedbackToken;
        CacheFeedback = removed == 0
            ? "Кеш уже пуст"
            : $"Очищено: {removed} {Plural.Pick(removed, "картинка", "картинки", "картинок")}";

        await Task.Delay(FeedbackLifetime);
        if (token == _cacheFeedbackToken) CacheFeedback = null;
    }

    #endregion

    #region Поддержка

    [ObservableProperty] private bool _isSupportExpanded;

    [RelayCommand]
    private void ToggleSupport() => IsSupportExpanded = !IsSupportExpanded;

    /// <summary>
    /// Holds the user's unsaved edit, separate from the stored ApiBaseUrl. Edits refresh the dirty
    /// and reset flags and enable or disable Apply.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsServerAddressDirty), nameof(CanResetServerAddress)),
     NotifyCanExecuteChangedFor(nameof(ApplyServerAddressCommand))]
    private string _serverAddress;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasServerAddressError))]
    private string? _serverAddressError;
    public bool HasServerAddressError => ServerAddressError is not null;

    /// <summary>
    /// Normalizes only the edit and compares it with the stored value as is. For example, typing
    /// the stored address plus a trailing slash and spaces does not count as dirty.
    /// </summary>
    public bool IsServerAddressDirty => Normalize(ServerAddress) != _settings.ApiBaseUrl;

    private string DefaultServerAddress => Normalize(_instances?.HomeAddress ?? "https://api.galvitec.example");

    /// <summary>
    /// Reset stays enabled while either the edit or the stored value differs from the default, so
    /// it also works when the box shows the default but an older address is still saved.
    /// </summary>
    public bool CanResetServerAddress
        => Normalize(ServerAddress) != DefaultServerAddress || _settings.ApiBaseUrl != DefaultServerAddress;

    [RelayCommand(CanExecute = nameof(IsServerAddressDirty))]
    private void ApplyServerAddress()
    {
        // Trims whitespace, then trailing slashes, before validation; the trimmed form is the one
        // written back and saved.
        var value = Normalize(ServerAddress);

        // Rejects relative text and any scheme other than http or https, such as ftp. On rejection
        // nothing is saved and only the error is shown.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            ServerAddressError = "Нужен адрес вида https://api.example.ru";
            return;
        }

        ServerAddressError = null;
        // Writes the normalized text back so the box shows exactly what was stored.
        ServerAddress = value;

        _settings.ApiBaseUrl = value;
        AppLog.Info("settings", "адрес сервера изменён на " + value);

        // Probes the new address at once; the probe reports its own result through
        // ConnectionStatus.
        _ = CheckConnectionAsync();
    }

    [RelayCommand]
    private void ResetServerAddress()
    {
        // Puts the default into the box. It is saved only when that differs from the stored value;
        // otherwise only a stale error is cleared.
        ServerAddress = DefaultServerAddress;
        if (IsServerAddressDirty) ApplyServerAddress();
        else ServerAddressError = null;
    }

    public string CashierName
    {
        get => _settings.CashierName;
        set => _settings.CashierName = value;
    }

    /// <summary>Имя этой кассы для экрана гостя и для привязки.</summary>
    public string DeviceLabel
    {
        get => _settings.DeviceLabel;
        set => _settings.DeviceLabel = value;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConnectionStatus))]
    private string? _connectionStatus;
    public bool HasConnectionStatus => ConnectionStatus is not null;

    [ObservableProperty] private bool _isCheckingConnection;
    [ObservableProperty] private bool _connectionOk;

    [RelayCommand]
    private async Task CheckConnectionAsync()
    {
        // Cancels any probe still running, so its result is not shown in place of this one.
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        // Combines the timeout with a handle that a newer probe or Deactivate can cancel.
        _probeCts = new CancellationTokenSource(ProbeTimeout);
        var ct = _probeCts.Token;

        IsCheckingConnection = true;
        // Clears the previous result while the check runs, which hides the status line.
        ConnectionStatus = null;

        try
        {
            var ping = await _deviceConfig.ProbeAsync(ct);
            ConnectionOk = true;
            ConnectionStatus = $"Сервер отвечает · {ping.TotalMilliseconds:0} мс";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Упёрлись в таймаут, а не ушли со страницы: иначе ответ был бы нам безразличен.
            if (_probeCts?.Token == ct)
            {
                // Reached only when this probe's own token fired and it is still the current
                // probe, which in practice means the timeout; a superseded or abandoned probe
                // writes nothing.
                ConnectionOk = false;
                ConnectionStatus = $"Сервер не ответил за {ProbeTimeout.TotalSeconds:0} секунд";
            }
        }
        catch (ApiException ex)
        {
            ConnectionOk = false;
            ConnectionStatus = ex.Message;
        }
        catch (Exception ex)
        {
            ConnectionOk = false;
            ConnectionStatus = "Нет связи с сервером: " + ex.Message;
        }
        finally
        {
            // Only the current probe clears the spinner. A superseded probe leaves it to the newer
            // one; after Deactivate the flag was already reset there.
            if (_probeCts?.Token == ct) IsCheckingConnection = false;
        }
    }

    #endregion

    #region Диагностика

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSupportFeedback))]
    private string? _supportFeedback;
    public bool HasSupportFeedback => SupportFeedback is not null;

    [RelayCommand]
    private async Task CopyDeviceIdAsync()
    {
        var deviceId = _auth.DeviceId;
        // With no device id, nothing is copied and no feedback is shown.
        if (string.IsNullOrEmpty(deviceId)) return;

        var copied = CopyText is not null && await CopyText(deviceId);
        await FlashSupportFeedbackAsync(copied ? "ID устройства скопирован" : "Не удалось скопировать ID");
    }

    [RelayCommand]
    private async Task OpenDataFolderAsync()
    {
        var opened = OpenFolder is not null && await OpenFolder(AppPaths.DataDirectory);
        if (!opened)
        {
            await FlashSupportFeedbackAsync("Не удалось открыть папку данных");
        }
    }

    public string VersionText { get; }
    public string SystemText { get; }
    public string DataDirectory => AppPaths.DataDirectory;

    private async Task FlashSupportFeedbackAsync(string text)
    {
        var token = ++_supportFeedbackToken;
        SupportFeedback = text;

        await Task.Delay(FeedbackLifetime);
        if (token == _supportFeedbackToken) SupportFeedback = null;
    }

    #endregion

    #region Подтверждение

    [ObservableProperty] private bool _isConfirmVisible;
    [ObservableProperty] private string _confirmTitle = string.Empty;
    [ObservableProperty] private string _confirmMessage = string.Empty;
    [ObservableProperty] private string _confirmLabel = string.Empty;

    [RelayCommand]
    private void AcceptConfirm()
    {
        // Captured before CancelConfirm clears the slot, so the prompt hides first and the action
        // runs afterwards. An action that opens a new prompt therefore keeps it visible.
        var action = _pendingConfirm;
        CancelConfirm();
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        _pendingConfirm = null;
        IsConfirmVisible = false;
    }

    private void RequestConfirm(string title, string message, string label, Action action)
    {
        // Overwrites any prompt already waiting; the earlier action is dropped without running.
        _pendingConfirm = action;
        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmLabel = label;
        IsConfirmVisible = true;
    }

    #endregion

    #region Навигация между разделами

    /// <summary>Раздел, в который просят перейти уже после создания страницы.</summary>
    public string? PendingSection { get; private set; }

    /// <summary>Просьба странице перейти на раздел из <see cref="PendingSection"/>.</summary>
    public event Action? SectionRequested;

    public void ShowSection(string section)
    {
        // Stored before the event fires. A handler, or a page created later, reads it through
        // TakePendingSection.
        PendingSection = section;
        SectionRequested?.Invoke();
    }

    internal string? TakePendingSection()
    {
        // Reads and clears in one step, so a requested section is acted on once.
        var section = PendingSection;
        PendingSection = null;
        return section;
    }

    #endregion

    #region Жизненный цикл

    public void Activate()
    {
        // These subscriptions exist only between Activate and Deactivate, and each must be removed
        // there so the stores do not keep this object alive.
        AppLog.Changed += OnLogChanged;
        _settings.PropertyChanged += OnSettingsChanged;
        _auth.PropertyChanged += OnAuthChanged;

        // Settings, auth and log may have changed while the page was inactive and unsubscribed, so
        // every bound value is re-raised here.
        LogCount = AppLog.Count;

        // Keeps an unsaved edit; otherwise shows the exact stored value.
        if (!IsServerAddressDirty) ServerAddress = _settings.ApiBaseUrl;

        OnPropertyChanged(nameof(Appearance));
        SyncAppearanceSelection();
        OnPropertyChanged(nameof(FullScreen));
        OnPropertyChanged(nameof(AutoStart));
        OnPropertyChanged(nameof(SoundOnNewOrder));
        OnPropertyChanged(nameof(VerboseLogging));
        OnPropertyChanged(nameof(VerboseHelper));
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(IsServerAddressDirty));
        OnPropertyChanged(nameof(CanResetServerAddress));
        ApplyServerAddressCommand.NotifyCanExecuteChanged();

        NotifyCustomerDisplayChanged();
        // A null property name refreshes every auth-derived property in one call.
        OnAuthChanged(this, new System.ComponentModel.PropertyChangedEventArgs(null));

        MenuBoard?.Activate();
    }

    public void Deactivate()
    {
        AppLog.Changed -= OnLogChanged;
        _settings.PropertyChanged -= OnSettingsChanged;
        _auth.PropertyChanged -= OnAuthChanged;

        // Setting _probeCts to null makes a running probe see itself as stale, so it neither
        // writes a status nor clears the spinner; the flag is reset here instead.
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = null;
        IsCheckingConnection = false;

        Printers?.CloseOverlays();
        MenuBoard?.Deactivate();
        // Drops any pending confirmation so it cannot run after the user has left the page.
        CancelConfirm();
    }

    private void OnLogChanged()
    {
        // Журнал пишется не с UI-потока.
        Dispatcher.UIThread.Post(() => LogCount = AppLog.Count);
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppSettings.Appearance):
                OnPropertyChanged(nameof(Appearance));
                SyncAppearanceSelection();
                break;
            case nameof(AppSettings.FullScreen):
                OnPropertyChanged(nameof(FullScreen));
                break;
            case nameof(AppSettings.AutoStart):
                OnPropertyChanged(nameof(AutoStart));
                break;
            case nameof(AppSettings.SoundOnNewOrder):
                OnPropertyChanged(nameof(SoundOnNewOrder));
                break;
            case nameof(AppSettings.VerboseLogging):
                OnPropertyChanged(nameof(VerboseLogging));
                OnPropertyChanged(nameof(VerboseHelper));
                break;
            case nameof(AppSettings.CashierName):
                OnPropertyChanged(nameof(CashierName));
                break;
            // The stored address changed, so dirty, reset and Apply's CanExecute are recomputed
            // against the edit.
            case nameof(AppSettings.ApiBaseUrl):
                OnPropertyChanged(nameof(IsServerAddressDirty));
                OnPropertyChanged(nameof(CanResetServerAddress));
                ApplyServerAddressCommand.NotifyCanExecuteChanged();
                break;
            // Only CanResetServerAddress is refreshed, since the default address comes from the
            // instance directory.
            case nameof(AppSettings.InstanceCode):
                OnPropertyChanged(nameof(CanResetServerAddress));
                break;
            // The label feeds the announced source name, so the customer display texts are
            // refreshed too.
            case nameof(AppSettings.DeviceLabel):
                OnPropertyChanged(nameof(DeviceLabel));
                NotifyCustomerDisplayChanged();
                break;
            case nameof(AppSettings.CustomerDisplayMode):
            case nameof(AppSettings.CustomerDisplaySourceName):
                NotifyCustomerDisplayChanged();
                break;
        }
    }

    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsPaired));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(EstablishmentName));
        OnPropertyChanged(nameof(DeviceId));
        OnPropertyChanged(nameof(CustomerDisplaySourceName));
        OnPropertyChanged(nameof(CustomerDisplayStatusText));
    }

    /// <summary>
    /// Keeps exactly one option selected, the one that matches the stored appearance.
    /// </summary>
    private void SyncAppearanceSelection()
    {
        foreach (var option in AppearanceOptions) option.IsSelected = option.Appearance == Appearance;
    }

    /// <summary>
    /// Raises every property derived from the display mode or source name and updates the option
    /// selection.
    /// </summary>
    private void NotifyCustomerDisplayChanged()
    {
        OnPropertyChanged(nameof(CustomerDisplayMode));
        OnPropertyChanged(nameof(IsCustomerDisplayBroadcast));
        OnPropertyChanged(nameof(IsCustomerDisplayRemote));
        OnPropertyChanged(nameof(CustomerDisplaySourceName));
        OnPropertyChanged(nameof(CustomerDisplayStatusText));
        SyncCustomerDisplaySelection();
    }

    private void SyncCustomerDisplaySelection()
    {
        foreach (var option in CustomerDisplayModeOptions) option.IsSelected = option.Mode == CustomerDisplayMode;
    }

    #endregion

    #region Служебное

    /// <summary>Полная диагностическая шапка: версия, система, касса, сервер.
    /// Без неё текст журнала у поддержки — просто набор строк.</summary>
    private string BuildLogHeader()
        => $"Galvitec Касса {VersionText} · {SystemText}{Environment.NewLine}"
           + $"Касса: {DeviceName} · Заведение: {EstablishmentName} · ID: {DeviceId}{Environment.NewLine}"
           + $"Сервер: {_settings.ApiBaseUrl}{Environment.NewLine}"
           + $"Экспорт: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}";

    /// <summary>Версия без хэша коммита: InformationalVersion выглядит как
    /// «1.8.7+9f3c2ab…», а пользователю и саппорту нужно только «1.8.7».</summary>
    private static string ReadVersion()
    {
        var assembly = typeof(SettingsViewModel).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            // Cuts at the first '+': "1.8.7+9f3c2ab" gives "1.8.7". A '+' at index 0 is not cut,
            // so the whole string is returned.
            return plusIndex > 0 ? informational[..plusIndex] : informational;
        }

        // Without an informational version, uses major.minor.build from the assembly version, or
        // "—" when there is none.
        return assembly.GetName().Version?.ToString(3) ?? "—";
    }

    /// <summary>
    /// Null becomes empty, then surrounding whitespace and all trailing slashes are removed, in
    /// that order.
    /// </summary>
    private static string Normalize(string? raw) => (raw ?? string.Empty).Trim().TrimEnd('/');
    /// <summary>
    /// Null, empty or whitespace-only values show as "—"; other values are returned unchanged,
    /// without trimming.
    /// </summary>
    private static string Fallback(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    #endregion
}
