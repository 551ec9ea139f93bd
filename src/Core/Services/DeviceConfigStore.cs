/*
 * Holds the device's server-side configuration as observable properties. RefreshAsync and
 * ProbeAsync fetch it through the API and pass it to Apply, which copies the fields, derives the
 * fiscal-skip flag from the permission list, saves a fiscal snapshot file and writes the
 * shift-denial flags into settings. The constructor reloads that snapshot, so fiscal settings are
 * available before the first fetch succeeds. Reset clears everything and deletes the snapshot.
 * HideRevenue is mirrored into settings on every change.
 */
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Serialization;

namespace EldeVex.Core.Services;

public sealed partial class DeviceConfigStore : ObservableObject
{
    private readonly StoreApi _api;
    private readonly AppSettings _settings;
    private readonly string? _fiscalSnapshotPath;
    /// <summary>
    /// Exact JSON last read from or written to the snapshot file; null means no snapshot is known
    /// to exist.
    /// </summary>
    private string? _fiscalSnapshotText;

    public DeviceConfigStore(StoreApi api, AppSettings settings, string? fiscalSnapshotPath = null)
    {
        _api = api;
        _settings = settings;
        _fiscalSnapshotPath = fiscalSnapshotPath;
        HideRevenue = settings.HideRevenue;
        // Runs after the fields are set because RestoreFiscal reads the snapshot path.
        RestoreFiscal();
    }

    [ObservableProperty] private bool _supplierStoreEnabled;
    [ObservableProperty] private bool _hideRevenue;
    [ObservableProperty] private BillingNoticeDto? _billingNotice;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddKassaExpense))]
    private IReadOnlyList<string>? _permissions;
    [ObservableProperty] private AcquiringSettingsDto? _acquiring;
    [ObservableProperty] private MenuBoardDto? _menuBoard;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFiscat))]
    private FiscalConfigDto? _fiscal;
    [ObservableProperty] private bool _fiscalSkipAllowed;

    public bool IsFiscat => Fiscal?.IsFiscat ?? false;

    public const string FiscalSkipPermission = "fiscal.skip";
    /// <summary>
    /// A null list means no restriction: Can returns true for any permission. With ["shift.open"],
    /// Can("shift.close") returns false.
    /// </summary>
    public bool Can(string permission) =>
        Permissions is null || Permissions.Contains(permission, StringComparer.Ordinal);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // On any failure Apply is not reached, so the previous values stay in place.
        try { Apply(await _api.DeviceConfigAsync(ct)); }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    // Свежий /config заодно измеряет время отклика связи.
    public async Task<TimeSpan> ProbeAsync(CancellationToken ct = default)
    {
        var started = Stopwatch.GetTimestamp();
        var config = await _api.DeviceConfigAsync(ct);
        // Measured before Apply, so property-change handlers do not count toward the round trip.
        // Unlike RefreshAsync, exceptions reach the caller.
        var rtt = Stopwatch.GetElapsedTime(started);
        Apply(config);
        return rtt;
    }

    // Конверт этого устройства начал отвергаться — конфиг восстановленного пейринга
    // мог протухнуть за это время. Забытый список прав после входа выглядел бы так,
    // будто право уже отозвали, и экраны ложно запрещали бы действия.
    public void Reset()
    {
        SupplierStoreEnabled = false;
        BillingNotice = null;
        Permissions = null;
        KassaExpenses = false;
        Acquiring = null;
        MenuBoard = null;
        Fiscal = null;
        FiscalSkipAllowed = false;
        // Deletes the snapshot file too, so a restart does not restore fiscal settings from before
        // the reset.
        ForgetFiscal();
        // Cleared to match the null permission list, under which Can allows both shift actions.
        _settings.ShiftOpenDenied = false;
        _settings.ShiftCloseDenied = false;
    }

    private void Apply(DeviceConfigDto config)
    {
        SupplierStoreEnabled = config.SupplierStoreEnabled;
        // A missing value becomes false and, through OnHideRevenueChanged, is also stored in
        // settings.
        HideRevenue = config.HideRevenue ?? false;
        BillingNotice = config.BillingNotice;
        Permissions = config.Permissions;
        KassaExpenses = config.KassaExpenses ?? false;
        Acquiring = config.Acquiring;
        MenuBoard = config.MenuBoard;
        Fiscal = config.Fiscal;
        // Unlike Can, a null permission list gives false here: skipping fiscalisation needs an
        // explicit grant.
        FiscalSkipAllowed = config.Permissions?.Contains(FiscalSkipPermission, StringComparer.Ordinal) ?? false;
        // Runs after Fiscal and FiscalSkipAllowed are set, because the snapshot is built from
        // both.
        RememberFiscal();
        // Ответ без права на открытие или закрытие смены — запрет запоминается в настройках
        _settings.ShiftOpenDenied = !Can("shift.open");
        _settings.ShiftCloseDenied = !Can("shift.close");
    }

    private void RestoreFiscal()
    {
        if (_fiscalSnapshotPath is null) return;
        try
        {
            if (!File.Exists(_fiscalSnapshotPath)) return;
            var text = File.ReadAllText(_fiscalSnapshotPath);
            var snapshot = JsonSerializer.Deserialize(text, AppJsonContext.Default.FiscalConfigSnapshot);
            if (snapshot is null) return;
            // Kept so that RememberFiscal can skip rewriting an identical snapshot.
            _fiscalSnapshotText = text;
            Fiscal = snapshot.Fiscal;
            FiscalSkipAllowed = snapshot.SkipAllowed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file is only logged, and the store starts with no fiscal
            // configuration.
            AppLog.Warn("fiscal", "снимок настроек ФР не прочитан: " + ex.Message);
        }
    }

    private void RememberFiscal()
    {
        if (_fiscalSnapshotPath is null) return;
        if (!IsFiscat)
        {
            // ФР выключен или у точки его нет — на устройстве не хранить прежние настройки
            if (_fiscalSnapshotText is not null) ForgetFiscal();
            return;
        }
        try
        {
            var text = JsonSerializer.Serialize(
                new FiscalConfigSnapshot { Fiscal = Fiscal, SkipAllowed = FiscalSkipAllowed },
                AppJsonContext.Default.FiscalConfigSnapshot);
            // Identical text means nothing changed since the last read or write, so the file is
            // left untouched.
            if (string.Equals(text, _fiscalSnapshotText, StringComparison.Ordinal)) return;
            SafeFile.WriteAllText(_fiscalSnapshotPath, text);
            // Updated only after a successful write, so a failed write is retried on the next
            // Apply.
            _fiscalSnapshotText = text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("fiscal", "снимок настроек ФР не записан: " + ex.Message);
        }
    }

    private void ForgetFiscal()
    {
        // Cleared before the path check, so the in-memory state is reset even without a snapshot
        // file.
        _fiscalSnapshotText = null;
        if (_fiscalSnapshotPath is null) return;
        try { File.Delete(_fiscalSnapshotPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("fiscal", "снимок настроек ФР не удалён: " + ex.Message);
        }
    }

    /// <summary>
    /// Changes here notify CanAddKassaExpense, which also depends on Permissions.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddKassaExpense))]
    private bool _kassaExpenses;

    /// <summary>
    /// These match the literal strings that Apply checks when setting the shift-denial flags.
    /// </summary>
    public const string ShiftOpenPermission  = "shift.open";
    public const string ShiftClosePermission = "shift.close";

    public const string ExpensesPermission = "expenses.edit";

    // Не только право, но и флаг точки: без включённых расходов кассы кнопку не показываем
    public bool CanAddKassaExpense => KassaExpenses && Can(ExpensesPermission);

    /// <summary>
    /// Called by the generated setter only when the value changes, including the assignment in the
    /// constructor and the one in Apply.
    /// </summary>
    partial void OnHideRevenueChanged(bool value) => _settings.HideRevenue = value;
}
