/*
 * Keeps a settings card for a fiscal register in step with the registrar's current state and the
 * settings stores. Refresh copies the saved profile into the address field and toggles under the
 * _syncing guard, then rebuilds the check result (ShowResult) and the shift area (RefreshShift).
 * Edits the cashier makes flow back the other way: the change hooks keep typed text in _typed and
 * save toggle changes through UpdateProfile. The shift, cash-due and removal commands share
 * ShiftBusy as a single in-flight guard and report through ShowShiftMessage. Destructive steps
 * wait in the Ask/AcceptConfirm dialog, and Dispose unhooks the event sources and stops the timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Settings;

///   <summary>
///   What the fiscal-register card shows, and what its buttons do.
///   </summary>
public sealed partial class FiscalSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// OnAddressChanged cuts longer input to this length. A pasted 100-character string is set back
    /// to its first 80 characters, and that second change is the one kept as typed.
    /// </summary>
    private const int MaxAddressChars = 80;

    private readonly FiscalRegistrar _registrar;
    private readonly FiscalSettingsStore _store;
    private readonly DeviceConfigStore _deviceConfig;
    /// <summary>
    /// Optional. When it is null, every shift command returns at once, RefreshShift does nothing
    /// and no timer is created.
    /// </summary>
    private readonly ShiftFiscal? _shift;
        private readonly DispatcherTimer? _tick;
    // What a cashier has typed, until they leave the field or press Check.
    private string? _typed;
    /// <summary>
    /// True only while Refresh writes properties, so the change hooks neither record the value as
    /// typed nor save it to the profile.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// The single action waiting for the confirm dialog. A later Ask replaces it, and CancelConfirm
    /// drops it.
    /// </summary>
    private Action? _pendingConfirm;
    private bool _disposed;
    /// <summary>
    /// The cash-due snapshot from the last RefreshShift, which CashDueActAsync acts on. It stays
    /// None unless the register's shift is open.
    /// </summary>
    private FiscalCashDue _cashDue = new FiscalCashDue.None();

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private bool _hasSavedAddress;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PrintsReceiptsCaption))]
    private bool _printsReceipts = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DrawerCaption))]
    private bool _drawerOnFr;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CheckTitle), nameof(CanEdit))] private bool _isChecking;
    [ObservableProperty] private bool _isUnchecked = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasFailure))] private string? _failureText;
    [ObservableProperty] private bool _isAnswered;
    [ObservableProperty] private bool _isClean;
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasShiftControls", nameof(IsFrShiftOpen), nameof(IsFrShiftClosed))]
    private bool? _shiftOpen;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasShiftBusy), nameof(CanShiftAct))]
    private string? _shiftBusy;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasShiftMessage), nameof(ShiftMessageOk))]
    private string? _shiftMessage;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShiftMessageOk))]
    private bool _shiftMessageFailed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCashDue))] private string? _cashDueText;
    [ObservableProperty] private string? _cashDueAction;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRemovalsMore))] private string? _removalsMore;
    [ObservableProperty] private bool _isConfirmOpen;
    [ObservableProperty] private string? _confirmTitle;
    [ObservableProperty] private string? _confirmMessage;
    [ObservableProperty] private string? _confirmLabel;
    [ObservableProperty] private bool _confirmDestructive;

    /// <summary>
    /// OR'd with the device config's IsFiscat to decide whether the card shows.
    /// </summary>
    private bool ForcedVisible { get; }

    public ObservableCollection<FiscalRemovalRow> Removals { get; } = [];
    public ObservableCollection<FiscalFact> Facts { get; } = [];
    public ObservableCollection<FiscalNoticeRow> Notices { get; } = [];

    public FiscalSettingsViewModel(
        FiscalRegistrar registrar,
        FiscalSettingsStore store,
        DeviceConfigStore deviceConfig,
        ShiftFiscal? shift = null)
    {
        _registrar = registrar;
        _store = store;
        _deviceConfig = deviceConfig;
        _shift = shift;
        registrar.Changed += OnRegistrarChanged;
        deviceConfig.PropertyChanged += OnConfigChanged;
        if (shift is not null) { shift.Services.Journal.Changed += OnJournalChanged; }

        // Shift times and "n hours ago" keep moving while the card sits open; nothing else tells the
        // cashier that the register's facts have gone stale.
        if (shift is not null)
        {
            // Fires every 30 seconds at background priority and only re-runs RefreshShift, not the
            // full Refresh.
            _tick = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
                delegate { RefreshShift(); });
            _tick.Start();
        }
        // Fills the card from whatever state the registrar already holds.
        Refresh();
    }

    // ----- Captions ------------------------------------------------------------------------

    public string PrintsReceiptsCaption => PrintsReceipts
        ? "При оплате касса пробивает фискальный чек на этом регистраторе."
        : "Чеки не пробиваются. Оплата на этой кассе проходит только без чека — если это разрешено.";

    public string DrawerCaption => DrawerOnFr
        ? "Ящик открывает сам фискальный чек, когда в оплате есть наличные."
        : "Ящик открывает принтер чеков, к которому он подключён.";

    // ----- Running a check -----------------------------------------------------------------

    public string CheckTitle => IsChecking ? "Проверяем…" : "Проверить связь";

    /// <summary>
    /// Address editing is locked while a check runs, because CheckAsync has already read the text
    /// it will save.
    /// </summary>
    public bool CanEdit => !IsChecking;

    /// <summary>The shift buttons show once the register's shift state is known.</summary>
    public bool HasShiftControls => ShiftOpen is not null;
    public bool IsFrShiftOpen => ShiftOpen == true;
    public bool IsFrShiftClosed => ShiftOpen == false;
    public bool HasShiftBusy => ShiftBusy is not null;
    /// <summary>
    /// This also depends on IsChecking, which is why OnIsCheckingChanged raises a change for it by
    /// hand.
    /// </summary>
    public bool CanShiftAct => ShiftBusy is null && !IsChecking;
    public bool HasShiftMessage => ShiftMessage is not null;
    public bool ShiftMessageOk => HasShiftMessage && !ShiftMessageFailed;
    public bool HasCashDue => CashDueText is not null;
    public bool HasRemovalsMore => RemovalsMore is not null;

    [RelayCommand]
    private Task OpenShiftAsync() => ShiftActionAsync(
        "Открываем смену ФР…", s => s.OpenManuallyAsync());

    [RelayCommand]
    private void CloseShift()
    {
        // Closing only starts after the cashier confirms, and the close is started without
        // awaiting it. A first close is never forced.
        Ask("Закрыть смену ФР?",
            "ФР напечатает Z-отчёт и обнулит свой счётчик наличных. Смена в Galvitec останется как есть.",
            "Закрыть смену ФР", destructive: false, () => { _ = CloseShiftNowAsync(force: false); });
    }

    // Whether to close has already been answered, and the answer has to reach here — asking again
    // would mean asking twice for one decision.
    private Task CloseShiftNowAsync(bool force) => ShiftActionAsync(
        "Закрываем смену ФР: печатается Z-отчёт…", s => s.CloseManuallyAsync(force));

    private async Task ShiftActionAsync(
        string busy, Func<ShiftFiscal, Task<FiscalShiftOutcome>> run)
    {
        // ShiftBusy doubles as the reentrancy guard, so a second shift action that arrives while
        // one runs is dropped.
        if (_shift is null || ShiftBusy is not null) { return; }
        ShiftBusy = busy;
        ShiftMessage = null;
        FiscalShiftOutcome outcome;
        // A thrown exception becomes a Failed outcome so the cashier still gets a message. The
        // finally clears ShiftBusy on both paths.
        try { outcome = await run(_shift); }
        catch (Exception ex) { outcome = new FiscalShiftOutcome.Failed(ex.Message, null, false, false); }
        finally { ShiftBusy = null; }

        // The one failure a second choice exists for: closing over it is exactly what the warning
        // promises, and the only action a cashier can take after a thrown no-answer.
        if (outcome is FiscalShiftOutcome.Failed { Unsettled: true })
        {
            // No message is shown for this failure. Accepting the dialog runs the close again with
            // force: true, which also goes through ShiftActionAsync.
            Ask("ФР не ответил про чеки",
                "Касса не смогла выяснить, пробиты ли чеки, на которые ФР раньше не дал ответа. " +
                "После закрытия смены ФР найти их на нём может не получиться. Закрыть смену ФР всё равно?",
                "Закрыть всё равно", destructive: true, () => { _ = CloseShiftNowAsync(force: true); });
            return;
        }
        // Only a Failed outcome is styled as a failure here.
        ShowShiftMessage(ShiftFiscal.ShiftResultText(outcome), outcome is FiscalShiftOutcome.Failed);
    }

    [RelayCommand]
    private async Task CashDueActAsync()
    {
        if (_shift is null || ShiftBusy is not null) { return; }
        // Copied before awaiting, because a timer tick or journal change can run RefreshShift and
        // replace _cashDue mid-call.
        var due = _cashDue;
        if (due is FiscalCashDue.None) { return; }
        ShiftBusy = "Сверяемся с ФР…";
        ShiftMessage = null;
        FiscalCashOutcome outcome;
        try
        {
            // An unconfirmed due is rechecked by its ExternalId. Any other kind of due makes the
            // register add the cash.
            outcome = due is FiscalCashDue.Unconfirmed unconfirmed
                ? await _shift.RecheckCashAsync(unconfirmed.ExternalId)
                : await _shift.AddCashDueAsync();
        }
        catch (Exception ex) { outcome = new FiscalCashOutcome.Failed(0, ex.Message); }
        finally { ShiftBusy = null; }
        // Any outcome other than Done is shown as a failure.
        ShowShiftMessage(ShiftFiscal.CashResultText(outcome), outcome is not FiscalCashOutcome.Done);
    }

    [RelayCommand]
    private async Task ResolveRemovalAsync(FiscalRemovalRow? row)
    {
        if (_shift is null || row is null || ShiftBusy is not null) { return; }
        // The busy text matches the branch below: an unconfirmed due is rechecked, otherwise the
        // removal is retried.
        ShiftBusy = row.Due.Unconfirmed ? "Сверяемся с ФР…" : "Изымаем на ФР…";
        ShiftMessage = null;
        FiscalCashOutcome outcome;
        try
        {
            outcome = row.Due.Unconfirmed
                ? await _shift.RecheckCashAsync(row.Due.ExternalId)
                : await _shift.RetryRemovalAsync(row.Due.ExternalId);
        }
        catch (Exception ex)
        {
            // The failure carries this row's amount, unlike the cash-due path, which passes 0.
            outcome = new FiscalCashOutcome.Failed(row.Due.Amount, ex.Message);
        }
        finally { ShiftBusy = null; }
        ShowShiftMessage(ShiftFiscal.RemovalResultText(outcome), outcome is not FiscalCashOutcome.Done);
    }

    [RelayCommand]
    private void DismissShiftMessage() => ShiftMessage = null;

    private void ShowShiftMessage(string text, bool failed)
    {
        // The flag is set before the text, so when ShiftMessage notifies, ShiftMessageOk is
        // computed with the new flag.
        ShiftMessageFailed = failed;
        ShiftMessage = text;
        // Re-reads the dues so a settled row or amount disappears from the card.
        RefreshShift();
    }

    /// <summary>
    /// The journal can change off the UI thread, so the refresh is posted there.
    /// </summary>
    private void OnJournalChanged(object? sender, EventArgs e) => UiThread.Post(RefreshShift);

    /// <summary>
    /// RefreshShift rebuilds every amount text, which picks up a new currency sign.
    /// </summary>
    public void ApplyCurrencySign() => RefreshShift();

    private void RefreshShift()
    {
        if (_disposed || _shift is null) { return; }
        var device = _registrar.Current;
        // Status counts only for an enabled profile with no open problem. Otherwise ShiftOpen
        // becomes null and the shift controls hide.
        var status = device is { Profile.Enabled: true, Problem: null } ? device.Status : null;
        ShiftOpen = status?.ShiftOpen;

        // With the register's shift closed or unknown, nothing is due and the lists empty.
        _cashDue = ShiftOpen == true ? _shift.CashDue() : new FiscalCashDue.None();
        CashDueText = ShiftFiscal.CashDueRowText(_cashDue);
        CashDueAction = _cashDue is FiscalCashDue.Unconfirmed ? "Проверить" : "Внести";

        var removalsDue = ShiftOpen == true
            ? _shift.RemovalsDue()
            : Array.Empty<FiscalRemovalDue>();
        // Only the first RemovalRows dues get rows, and the rest are summarised. If RemovalRows
        // were 3 and 5 were due, 3 rows would show with a "more" text built from 2.
        Replace(Removals, [.. removalsDue.Take(ShiftFiscal.RemovalRows).Select(due => new FiscalRemovalRow(
            due, ShiftFiscal.RemovalRowText(due), ShiftFiscal.RemovalActionTitle(due)))]);
        RemovalsMore = removalsDue.Count > ShiftFiscal.RemovalRows
            ? ShiftFiscal.RemovalsMoreText(removalsDue.Count - ShiftFiscal.RemovalRows)
            : null;
    }

    public bool HasFailure => FailureText is not null;

    [RelayCommand]
    private void AcceptConfirm()
    {
        // The action is read before CancelConfirm clears it. Because the dialog is already closed
        // when the action runs, an action that calls Ask again, like the unsettled close, opens a
        // fresh dialog that stays open.
        var action = _pendingConfirm;
        CancelConfirm();
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        _pendingConfirm = null;
        IsConfirmOpen = false;
    }

    private void Ask(string title, string message, string label, bool destructive, Action action)
    {
        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmLabel = label;
        ConfirmDestructive = destructive;
        _pendingConfirm = action;
        IsConfirmOpen = true;
    }

    [RelayCommand]
    private Task CheckAsync() => CheckAsync(print: true);

    /// <summary>
    /// Alert only for the card's own button: the app start refreshes the same status snapshot in
    /// the background and says nothing, so the cashier is not told about the check they did not run.
    /// </summary>
    internal async Task CheckAsync(bool print)
    {
        // One check at a time; a repeat press while checking does nothing.
        if (IsChecking) { return; }
        var saved = _registrar.Current.Profile;
        // Unsaved typed text wins over the saved address. With neither, the empty string gets the
        // "enter an address" error.
        var text = _typed ?? (saved is null ? string.Empty : DisplayAddress(saved));
        var parsed = FiscalDeviceProfile.ParseAddress(text);
        if (parsed is null)
        {
            AddressError = string.IsNullOrWhiteSpace(text)
                ? "Введите адрес ФР. Пример: 192.168.1.50"
                : "Так адрес не пишут. Пример: 192.168.1.50";
            return;
        }
        IsChecking = true;
        try
        {
            // Keeps every other saved setting and replaces only host and port, or starts from a
            // new profile when none is saved.
            var profile = (saved ?? new FiscalDeviceProfile()) with
            {
                Host = parsed.Host, Port = parsed.Port,
            };
            // The address is saved before the check, so it persists even if the register never
            // answers. Clearing _typed lets Refresh show the saved form.
            _store.Save(profile);
            _typed = null;
            // Whether this succeeds or throws, the finally clears IsChecking and runs Refresh to
            // show the new state.
            await _registrar.CheckAsync(profile, print);
        }
        finally { IsChecking = false; Refresh(); }
    }

    private void UpdateProfile(Func<FiscalDeviceProfile, FiscalDeviceProfile> change)
    {
        // Without a saved profile, toggle changes are not stored, and the next Refresh puts back
        // the defaults.
        if (_registrar.Current.Profile is { } saved) { _store.Save(change(saved)); }
    }

    [RelayCommand]
    private void Forget() => Ask(
        "Убрать ФР с этой кассы?",
        "Касса забудет адрес регистратора. Сам регистратор и его данные не изменятся.",
        "Убрать", destructive: true,
        () =>
        {
            // Runs only after confirmation. It clears the saved profile and any typed text, so the
            // field comes back empty.
            _store.Clear();
            _typed = null;
            AddressError = null;
            Refresh();
        });

    // ----- Observers -----------------------------------------------------------------------

    private void OnRegistrarChanged(object? sender, EventArgs e) => UiThread.Post(Refresh);

    private void OnConfigChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two config properties affect the card; other changes are ignored.
        if (e.PropertyName is nameof(DeviceConfigStore.IsFiscat) or nameof(DeviceConfigStore.Fiscal))
        {
            // Config changes may arrive off the UI thread, so Refresh is posted there.
            UiThread.Post(Refresh);
        }
    }

    private void Refresh()
    {
        if (_disposed) { return; }
        var device = _registrar.Current;
        var profile = device.Profile;
        // Every property set below notifies; syncing while they run makes sure none of those edits
        // is mistaken for something the cashier typed.
        _syncing = true;
        try
        {
            // Visibility is recomputed on every refresh, so toggling the config shows or hides the
            // card live.
            IsVisible = ForcedVisible || _deviceConfig.IsFiscat;
            Address = _typed ?? (profile is null ? string.Empty : DisplayAddress(profile));
            HasSavedAddress = profile is not null;
            // With no profile, the toggles show receipts on and the drawer on the printer.
            PrintsReceipts = profile?.Enabled ?? true;
            DrawerOnFr = profile?.DrawerOnFr ?? false;
        }
        finally { _syncing = false; }
        // These run after the guard is released because they set no field that has a change hook.
        ShowResult(device);
        RefreshShift();
    }

    private void ShowResult(FiscalRegistrar.State device)
    {
        string? failure = null;
        IReadOnlyList<FiscalFact> facts = [];
        IReadOnlyList<FiscalNoticeRow> notices = [];
        var answered = false;
        if (device.Profile is { } profile)
        {
            // A recorded problem takes precedence, so stale status facts are not shown next to a
            // failure.
            if (device.Problem is { } problem) { failure = FiscalTexts.Problem(problem, profile.Address); }
            else if (device is { Status: { } status, StatusAtMs: { } atMs })
            {
                var timeZone = TimeZoneInfo.Local;
                // The snapshot time is in Unix milliseconds and is shown as local HH:mm in the
                // "Проверено" fact.
                var local = TimeZoneInfo.ConvertTime(
                    DateTimeOffset.FromUnixTimeMilliseconds(atMs), timeZone);
                facts =
                [
                    .. FiscalTexts.Facts(status, timeZone),
                    new FiscalFact("Проверено", FormattableString.Invariant($"в {local:HH:mm}")),
                ];
                // Notices are derived from this same held snapshot: the warnings shown here are
                // recomputed, never company truth.
                notices = FiscalStatusChecks.Notices(status, atMs / 1000L)
                    .Select(notice => new FiscalNoticeRow(
                        FiscalTexts.Notice(notice),
                        notice.Severity == FiscalNoticeSeverity.Warning))
                    .ToList();
                // The same snapshot time is passed to the notice checks in seconds (atMs / 1000).
                answered = true;
            }
        }
        Replace(Facts, facts);
        Replace(Notices, notices);
        FailureText = failure;
        IsAnswered = answered;
        // The card reads as clean only when the register answered and no notices were derived.
        IsClean = answered && notices.Count == 0;
        // Unchecked means neither a failure nor an answer, as when no profile is saved or no
        // status has been taken yet.
        IsUnchecked = failure is null && !answered;
    }

    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        // Equal contents leave the collection untouched, so the list does not redraw on every
        // timer tick. This relies on T's equality.
        if (target.SequenceEqual(source)) { return; }
        target.Clear();
        foreach (var item in source) { target.Add(item); }
    }

    /// <summary>
    /// The default port is hidden, so a profile on it shows just the host; any other port shows the
    /// full Address.
    /// </summary>
    internal static string DisplayAddress(FiscalDeviceProfile profile)
        => profile.Port == FiscalDeviceProfile.DefaultPort ? profile.Host : profile.Address;

    partial void OnAddressChanged(string value)
    {
        if (_syncing) { return; }
        // Setting the shortened value re-enters this hook, and that pass records _typed.
        if (value.Length > MaxAddressChars) { Address = value[..MaxAddressChars]; return; }
        _typed = value;
        AddressError = null;
    }

    partial void OnPrintsReceiptsChanged(bool value)
    {
        // Toggle changes are saved at once; writes made during Refresh are skipped.
        if (!_syncing) { UpdateProfile(profile => profile with { Enabled = value }); }
    }

    partial void OnDrawerOnFrChanged(bool value)
    {
        if (!_syncing) { UpdateProfile(profile => profile with { DrawerOnFr = value }); }
    }

    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(nameof(CanShiftAct));

    public void Dispose()
    {
        // Safe to call more than once. Refresh and RefreshShift check _disposed, so callbacks
        // already posted before disposal do nothing.
        if (_disposed) { return; }
        _disposed = true;
        _registrar.Changed -= OnRegistrarChanged;
        _deviceConfig.PropertyChanged -= OnConfigChanged;
        _tick?.Stop();
        if (_shift is not null) { _shift.Services.Journal.Changed -= OnJournalChanged; }
    }
}
