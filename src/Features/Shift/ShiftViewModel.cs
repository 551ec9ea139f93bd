/*
 * Drives the till's shift screen. It mirrors the ShiftStore's current shift and the AppSettings
 * rights and revenue flag into bindable display properties, and it opens and closes shifts through
 * the store, optionally paired with a fiscal registrar through ShiftFiscal. Store changes to
 * Current or IsOpen run OnShiftChanged, which re-announces every property derived from the shift.
 * Settings changes update HideRevenue and the right-dependent flags. Opening calls the store first
 * and the fiscal open afterwards. Closing asks the fiscal gate first (Z report, unpaid receipts or
 * a problem) and calls the store only when the gate is ready or fiscal work is inactive. IsBusy
 * and FiscalBusy feed CanPrimaryAction and CanFiscalAct, and Release detaches the registrar
 * handler.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Shift;

/// <summary>
/// Экран смены. Две ветви:
///
/// — СМЕНА ЗАКРЫТА: имя кассира и наличные при открытии, «Открыть смену» — при непустом
///   имени. Ниже — последняя закрытая смена: номер, момент закрытия, выручка (если не скрыта
///   правом).
///
/// — СМЕНА ОТКРЫТА: смена №N, кассир, момент открытия, суммы по способам оплаты, сверка
///   наличных. «Закрыть смену» — через подтверждение.
/// </summary>
public sealed partial class ShiftViewModel : ObservableObject
{
    private readonly ShiftStore _store;
    private readonly AppSettings _settings;
    /// <summary>
    /// Optional callback that re-reads rights. It is awaited after a manual refresh, before a
    /// fiscal close, and after a 403 from the store.
    /// </summary>
    private readonly Func<Task>? _refreshRights;
    /// <summary>
    /// Null means no fiscal registrar. Every fiscal path then returns early or is skipped, and
    /// FiscalShiftLine stays null.
    /// </summary>
    private readonly ShiftFiscal? _fiscal;

    /// <summary>
    /// Both optional arguments default to null, so the view model also works with only a store and
    /// settings.
    /// </summary>
    public ShiftViewModel(
        ShiftStore store,
        AppSettings settings,
        Func<Task>? refreshRights = null,
        ShiftFiscal? fiscal = null)
    {
        _store = store;
        _settings = settings;
        _refreshRights = refreshRights;
        _fiscal = fiscal;

        if (fiscal is not null)
        {
            // This is the only subscription that Release removes. The handler posts
            // UpdateFiscalLine to the UI thread.
            fiscal.Services.Registrar.Changed += OnRegistrarChanged;
        }

        _store.PropertyChanged += (_, e) =>
        {
            // Only Current and IsOpen trigger a redraw. Other store values, such as
            // UnsentMoneyWarning, are read on demand, which is why RequestClose re-announces
            // CloseConfirmMessage itself.
            if (e.PropertyName is nameof(ShiftStore.Current) or nameof(ShiftStore.IsOpen))
            {
                OnShiftChanged();
            }
        };

        _settings.PropertyChanged += (_, e) =>
        {
            // The flag is copied into this class's own observable HideRevenue so that its
            // NotifyPropertyChangedFor list and OnHideRevenueChanged cascade fire.
            if (e.PropertyName == nameof(AppSettings.HideRevenue))
            {
                HideRevenue = _settings.HideRevenue;
            }

            // A change to either right re-announces the rights flags and may clear a pending error
            // or confirmation.
            if (e.PropertyName is nameof(AppSettings.ShiftOpenDenied) or nameof(AppSettings.ShiftCloseDenied))
            {
                OnShiftRightsChanged();
            }
        };

        // The initial values come from settings. Setting CashierName already raises
        // CanPrimaryAction, ShowNameRequired and NameError.
        CashierName = _settings.CashierName;
        HideRevenue = _settings.HideRevenue;
        UpdateFiscalLine();
    }

    /// <summary>Текущая смена для отрисовки.</summary>
    public ShiftStore Store => _store;

    /// <summary>
    /// When the shift is open this is the open shift. When it is closed, a non-null value is the
    /// last closed shift, which is what HasLastShift relies on.
    /// </summary>
    private ShiftDto? Current => _store.Current;
    public bool IsOpen => _store.IsOpen;
    public bool IsClosed => !IsOpen;

    /// <summary>Право «Открывать смену»: нет — кнопки нет.</summary>
    public bool IsOpenDenied => _settings.ShiftOpenDenied;

    /// <summary>Право «Закрывать смену»: нет — кнопки нет.</summary>
    public bool IsCloseDenied => _settings.ShiftCloseDenied;
    /// <summary>
    /// The button tracks the right for the action the current state offers. For example, an open
    /// shift with ShiftCloseDenied set hides it, while a closed shift with ShiftOpenDenied unset
    /// still shows it.
    /// </summary>
    public bool ShowPrimaryAction => IsOpen ? !IsCloseDenied : !IsOpenDenied;

    /// <summary>Низ экрана показывается, только если в нём есть что показать.</summary>
    public bool ShowBottomBar => ShowPrimaryAction || HasFiscalNote || HasFiscalBusy;

    /// <summary>
    /// Shown instead of the button when the open right is missing.
    /// </summary>
    public string OpenDeniedNote =>
        "Открывать смену на кассе запрещено настройками заведения. Попросите владельца включить право «Открывать смену» в админке: «Пользователи» → «Права ролей».";

    public string CloseDeniedNote =>
        "Закрывать смену на кассе запрещено настройками заведения. Попросите владельца включить право «Закрывать смену» в админке: «Пользователи» → «Права ролей».";

    /// <summary>
    /// Raised from the settings handler whenever either right changes, so the visibility of the
    /// button and the bottom bar follows at once.
    /// </summary>
    private void OnShiftRightsChanged()
    {
        OnPropertyChanged(nameof(IsOpenDenied));
        OnPropertyChanged(nameof(IsCloseDenied));
        OnPropertyChanged(nameof(ShowPrimaryAction));
        OnPropertyChanged(nameof(ShowBottomBar));

        // Право сняли — ошибка и подтверждение закрытия больше не нужны.
        if (!ShowPrimaryAction)
        {
            // Without the button there is nothing to retry or confirm, so a stale error and an
            // open close dialog are dropped.
            ErrorMessage = null;
            IsCloseConfirmVisible = false;
        }
    }

    /// <summary>
    /// Inverse of HideRevenue, used by every revenue-dependent visibility flag.
    /// </summary>
    public bool ShowRevenue => !HideRevenue;
    /// <summary>
    /// A whitespace-only message counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    // --- Последняя закрытая смена (ветвь закрытой смены) ---

    public bool HasLastShift => IsClosed && Current is not null;
    /// <summary>
    /// Last-shift revenue needs both a last shift and revenue that is not hidden.
    /// </summary>
    public bool ShowLastShiftRevenue => HasLastShift && ShowRevenue;
    /// <summary>
    /// Without a shift the placeholder "—" is shown.
    /// </summary>
    public string LastShiftNumber => Current is { } dto ? $"№ {dto.ShiftNumber}" : "—";
    public string LastShiftClosedAt => FormatDate(Current?.ClosedAt);

    /// <summary>Выручка последней смены: итого по способам оплаты.</summary>
    public string LastShiftRevenue => Money.Rub(Current?.Totals.Total ?? 0m);

    /// <summary>Наличные, которые должны были быть в ящике.</summary>
    public string LastShiftExpectedCashFormatted => Money.Rub(Current is { } last ? ShiftStore.ExpectedCashOf(last) : 0m);

    /// <summary>Фактическая сумма, посчитанная при закрытии.</summary>
    public string LastShiftClosingCashFormatted => Money.Rub(Current?.ClosingCash ?? 0m);

    /// <summary>Сверка последней смены видна, если при закрытии ввели сумму; скрыта вместе с выручкой.</summary>
    public bool HasLastShiftClosingCash => ShowLastShiftRevenue && Current?.ClosingCash is not null;

    /// <summary>Расхождение известно только вместе с пересчитанной суммой.</summary>
    public bool HasLastShiftCashDiff => HasLastShiftClosingCash;

    /// <summary>
    /// The difference comes from the server totals and is not recomputed here. A positive value is
    /// a surplus and a negative one a shortage, and a missing value reads as zero. For example,
    /// -150 gives the title "Недостача" and the amount Money.Rub(150).
    /// </summary>
    private decimal LastShiftCashDiff => Current?.Totals.CashDiff ?? 0m;
    /// <summary>
    /// A zero difference drives the "match" styling of the last-shift reconciliation row.
    /// </summary>
    public bool IsLastShiftCashDiffZero => LastShiftCashDiff == 0m;
    /// <summary>
    /// Same three-way choice as DiscrepancyTitle, but on the server's stored difference rather than
    /// on live input.
    /// </summary>
    public string LastShiftCashDiffTitle => LastShiftCashDiff == 0m ? "Сходится" : (LastShiftCashDiff > 0m ? "Излишек" : "Недостача");
    /// <summary>
    /// The sign is dropped because the title already says surplus or shortage.
    /// </summary>
    public string LastShiftCashDiffFormatted => LastShiftCashDiff == 0m ? "—" : Money.Rub(Math.Abs(LastShiftCashDiff));

    /// <summary>Расхождение последней смены одной строкой.</summary>
    public string LastShiftCashDiffValue => LastShiftCashDiff == 0m
        ? "Нет"
        : (LastShiftCashDiff > 0m ? "Излишек" : "Недостача") + " " + Money.Rub(Math.Abs(LastShiftCashDiff));

    /// <summary>Недостача подсвечивается в строке.</summary>
    public bool IsLastShiftShortage => LastShiftCashDiff < 0m;

    // --- Открытая смена ---
    public string ShiftNumberTitle => Current is { } dto ? $"Смена № {dto.ShiftNumber}" : "Смена";

    /// <summary>Подпись выручки с номером смены; «№ » неразрывный.</summary>
    public string RevenueCaption => Current is { } dto ? $"Выручка · смена №\u00A0{dto.ShiftNumber}" : "Выручка";

    /// <summary>При скрытой выручке заголовок блока — с номером смены.</summary>
    public string ShiftBlockTitle => HideRevenue ? ShiftNumberTitle : "Смена";

    /// <summary>
    /// A null or empty cashier name shows "—".
    /// </summary>
    public string CurrentCashierName => Current?.CashierName is { Length: > 0 } name ? name : "—";
    public string OpenedAtFormatted => FormatDate(Current?.OpenedAt);
    public string OpeningCashFormatted => Money.Rub(Current?.OpeningCash ?? 0m);

    // --- Суммы по способам оплаты ---
    public string CurrencySign => Money.Symbol;
    /// <summary>
    /// Each payment total falls back to zero when there is no shift, so the block renders even
    /// before the first load.
    /// </summary>
    public string TotalFormatted => Money.Rub(Current?.Totals.Total ?? 0m);
    public string CashFormatted => Money.Rub(Current?.Totals.Cash ?? 0m);
    public string CardFormatted => Money.Rub(Current?.Totals.Card ?? 0m);
    public string TransferFormatted => Money.Rub(Current?.Totals.Transfer ?? 0m);
    public string QrcodeFormatted => Money.Rub(Current?.Totals.Qrcode ?? 0m);
    public string MixedFormatted => Money.Rub(Current?.Totals.Mixed ?? 0m);
    public string OnlineFormatted => Money.Rub(Current?.Totals.Online ?? 0m);
    /// <summary>
    /// The order count is formatted with the invariant culture.
    /// </summary>
    public string OrdersFormatted => (Current?.Totals.Orders ?? 0).ToString(CultureInfo.InvariantCulture);

    // --- Наличные по категориям ---

    private ShiftTotalsDto? Totals => Current?.Totals;

    /// <summary>Сервер прислал разбивку наличных: возвраты, выплаты или расходы.</summary>
    public bool HasCashBreakdown =>
        Totals?.CashRefunds is not null || Totals?.CashPayouts is not null || Totals?.CashExpenses is not null;

    /// <summary>Блок «Наличными / Возвраты / Выплаты / Расходы» открытой смены; скрыт вместе с выручкой.</summary>
    public bool ShowCashBreakdown => IsOpen && ShowRevenue && HasCashBreakdown;
    /// <summary>
    /// These absolute amounts feed the breakdown block, and the Signed variants below feed the
    /// reconciliation rows.
    /// </summary>
    public string CashRefundsFormatted => Money.Rub(Totals?.CashRefunds ?? 0m);
    public string CashPayoutsFormatted => Money.Rub(Totals?.CashPayouts ?? 0m);
    public string CashExpensesFormatted => Money.Rub(Totals?.CashExpenses ?? 0m);

    /// <summary>Суммы со знаком для строк сверки наличных.</summary>
    public string CashRefundsSigned => RuFormat.SignedMoney(-(Totals?.CashRefunds ?? 0m));
    /// <summary>
    /// True only for a positive refund amount; zero or null hides the refund row.
    /// </summary>
    public bool HasCashRefunds => (Totals?.CashRefunds ?? 0m) > 0m;
    /// <summary>
    /// Outflows are negated before formatting so they read as deductions. For example, payouts of
    /// 200 are passed as -200.
    /// </summary>
    public string CashPayoutsSigned => RuFormat.SignedMoney(-(Totals?.CashPayouts ?? 0m));
    public string CashExpensesSigned => RuFormat.SignedMoney(-(Totals?.CashExpenses ?? 0m));

    /// <summary>
    /// The opening-cash row appears whenever the server breakdown block does not: when the shift is
    /// closed, revenue is hidden, or the server sent no breakdown.
    /// </summary>
    public bool ShowsOpeningCashFact => !ShowCashBreakdown;

    /// <summary>
    /// Transfer outflows are shown when the server sent either field, even if its value is zero.
    /// </summary>
    public bool HasTransferOutflows =>
        Totals?.TransferPayouts is not null || Totals?.TransferExpenses is not null;
    public string TransferPayoutsFormatted => Money.Rub(Totals?.TransferPayouts ?? 0m);
    public string TransferExpensesFormatted => Money.Rub(Totals?.TransferExpenses ?? 0m);

    // --- Сверка наличных ---

    /// <summary>«Должно быть в ящике» — см. <see cref="ShiftStore.ExpectedCashOf"/>.</summary>
    private decimal ExpectedCash => Current is { } current ? ShiftStore.ExpectedCashOf(current) : 0m;
    /// <summary>
    /// Expected cash comes from ShiftStore.ExpectedCashOf on the current shift and is zero without
    /// one.
    /// </summary>
    public string ExpectedCashFormatted => Money.Rub(ExpectedCash);

    /// <summary>
    /// The signed form can go below zero when outflows exceed the opening cash plus cash sales, and
    /// IsExpectedCashNegative then highlights it.
    /// </summary>
    public string ExpectedCashSigned => RuFormat.SignedMoney(ExpectedCash);
    public bool IsExpectedCashNegative => ExpectedCash < 0m;
    /// <summary>
    /// The simple expected-cash row appears only when revenue is visible and the breakdown block,
    /// which shows its own totals, is not.
    /// </summary>
    public bool ShowsExpectedFact => ShowRevenue && !ShowCashBreakdown;

    /// <summary>«Введено при закрытии»: сумма, пересчитанная в ящике.</summary>
    private decimal ClosingCash => MoneyInput.Parse(ClosingCashText);
    /// <summary>
    /// Counted minus expected. For example, 5000 counted against 5200 expected gives -200, a
    /// shortage of 200.
    /// </summary>
    private decimal Discrepancy => ClosingCash - ExpectedCash;
    /// <summary>
    /// This tests whether a non-zero amount was entered, not whether amounts differ, so a typed
    /// zero counts as no entry.
    /// </summary>
    public bool HasDiscrepancy => ClosingCash != 0m;
    public bool IsDiscrepancyZero => Discrepancy == 0m;
    /// <summary>
    /// The three outcomes are split by the sign of Discrepancy and re-evaluated on every
    /// ClosingCashText change.
    /// </summary>
    public string DiscrepancyTitle => Discrepancy == 0m ? "Сходится" : (Discrepancy > 0m ? "Излишек" : "Недостача");
    public string DiscrepancyFormatted => Discrepancy == 0m ? "—" : Money.Rub(Math.Abs(Discrepancy));
    public bool IsSurplus => Discrepancy > 0m;
    public bool IsShortage => Discrepancy < 0m;
    /// <summary>
    /// The note states the outcome and, when non-zero, the absolute amount that goes into the shift
    /// report.
    /// </summary>
    public string DiscrepancyNote => Discrepancy == 0m
        ? "Сходится: расхождения нет"
        : (Discrepancy > 0m ? "Излишек" : "Недостача") + " " + Money.Rub(Math.Abs(Discrepancy)) + " — попадёт в отчёт по смене";

    /// <summary>
    /// With revenue hidden the hint asks only for the counted sum. Otherwise it explains the server
    /// formula when a breakdown exists, or the simple formula when it does not.
    /// </summary>
    public string CashCheckHint => HideRevenue
        ? "Пересчитайте ящик и введите фактическую сумму — она уйдёт в отчёт по смене."
        : (HasCashBreakdown
            ? "«Должно быть» посчитал сервер: открытие + наличные − возвраты − выплаты − расходы. Расхождение уйдёт в отчёт как есть."
            : "«Должно быть» = наличные при открытии + наличная выручка. Расхождение уйдёт в отчёт как есть.");

    /// <summary>
    /// Rebuilt on each read, because it combines the store's warning with live input.
    /// </summary>
    public string CloseConfirmMessage
    {
        get
        {
            // An unsent-money warning from the store goes first, followed by the fixed reminder.
            var message = _store.UnsentMoneyWarning is { } warning
                ? warning + "\n\nПосле закрытия новая смена откроется при первом заказе. Убедитесь, что все чеки пробиты."
                : "После закрытия новая смена откроется при первом заказе. Убедитесь, что все чеки пробиты.";

            // The discrepancy sentence is added only when revenue is visible, a shift exists, an
            // amount was entered and the amounts differ. For example, expected 1000 and entered
            // 1100 appends a surplus of 100.
            if (HideRevenue || Current is null || ClosingCash == 0m || Discrepancy == 0m)
            {
                return message;
            }

            var qualifier = Discrepancy > 0m ? "Излишек" : "Недостача";
            return $"{message}\n\n{qualifier} {Money.Rub(Math.Abs(Discrepancy))} — попадёт в отчёт по смене.";
        }
    }

    // --- Открытие и закрытие ---

    private string TrimmedCashierName => CashierName.Trim();
    /// <summary>
    /// A blank or all-space name counts as missing, because it is trimmed first.
    /// </summary>
    public bool ShowNameRequired => TrimmedCashierName.Length == 0;
    public string? NameError => ShowNameRequired
        ? "Имя кассира обязательно — оно попадает в чек и в отчёт по смене."
        : null;

    /// <summary>
    /// The same button opens or closes depending on the store state.
    /// </summary>
    public string PrimaryActionTitle => IsOpen ? "Закрыть смену" : "Открыть смену";
    /// <summary>
    /// Opening also needs a non-blank name; closing needs only that neither kind of busy flag is
    /// set.
    /// </summary>
    public bool CanPrimaryAction => !IsBusy && FiscalBusy is null && (IsOpen || TrimmedCashierName.Length > 0);

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The store refreshes first so the name fallback below reads the fresh shift.
        await _store.RefreshAsync();
        if (string.IsNullOrWhiteSpace(CashierName))
        {
            // A name typed by the user is never overwritten. A blank field takes the shift's
            // cashier first, then the saved name.
            CashierName = Current?.CashierName is { Length: > 0 } name ? name : _settings.CashierName;
        }

        if (_fiscal is not null)
        {
            UpdateFiscalLine();
            // Not awaited, so the screen refresh does not wait for the registrar.
            _ = _fiscal.RefreshStatusAsync();
        }

        if (_refreshRights is not null)
        {
            // Rights are re-read last. An exception from this callback propagates to the command.
            await _refreshRights();
        }
    }

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        // Guards against running an action whose right is missing even when the button is hidden.
        if (!ShowPrimaryAction)
        {
            return;
        }

        if (IsOpen)
        {
            // Closing only opens the confirmation; the actual close runs from CloseShiftCommand.
            RequestClose();
            return;
        }

        await OpenShiftAsync();
    }

    private async Task OpenShiftAsync()
    {
        // A second rights check for the case where the command is reached directly.
        if (IsOpenDenied)
        {
            return;
        }

        var name = TrimmedCashierName;
        // The error text here differs from NameError, which is the inline field hint.
        if (name.Length == 0)
        {
            ErrorMessage = "Укажите имя кассира — это поле обязательно.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        var opened = false;
        try
        {
            // The name is saved before the server call, so it persists even when opening fails.
            _settings.CashierName = name;
            // Blank notes are sent as null rather than as empty text.
            await _store.OpenAsync(name, MoneyInput.Parse(OpeningCashText), NullIfBlank(OpeningNotes));
            // After a successful open, the closing inputs and the previous Z report are cleared so
            // they do not leak into the new shift.
            ClosingCashText = string.Empty;
            ClosingNotes = string.Empty;
            ZReport = null;
            opened = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // A 403 may mean the right was removed, so rights are re-read and the button can
            // disappear.
            await RefreshRightsIfDeniedAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }

        // The fiscal shift is opened only after the store succeeded and IsBusy is cleared. Ask
        // mode turns an already open fiscal shift into a question for the cashier.
        if (opened)
        {
            await FiscalOpenAsync(FiscalIfOpen.Ask);
        }
    }

    private void RequestClose()
    {
        ErrorMessage = null;
        // CloseConfirmMessage reads UnsentMoneyWarning, which the store handler does not track, so
        // it is announced before the dialog shows.
        OnPropertyChanged(nameof(CloseConfirmMessage));
        IsCloseConfirmVisible = true;
    }

    [RelayCommand]
    private void CancelClose() => IsCloseConfirmVisible = false;

    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        // The dialog is hidden before the work starts. The close then goes through the fiscal gate
        // unless that gate is inactive.
        IsCloseConfirmVisible = false;
        await CloseShiftAsync(false);
    }

    private async Task CloseShiftAsync(bool skipFr)
    {
        // One close at a time: a close is ignored while the store or the registrar is busy.
        if (IsCloseDenied || IsBusy || FiscalBusy is not null)
        {
            return;
        }

        FiscalReportSummary? report = null;
        var fiscal = _fiscal;
        // With no fiscal registrar, or an inactive one, control goes straight to the store close
        // below.
        if (fiscal is not null && fiscal.Active)
        {
            if (_refreshRights is not null)
            {
                try
                {
                    // Rights are re-read before the Z report prints. A failure is only logged, and
                    // the check below then uses the cached rights.
                    await _refreshRights();
                }
                catch (Exception ex)
                {
                    AppLog.Warn("shift", "права перед закрытием смены не перечитаны: " + ex.Message);
                }
            }

            if (IsCloseDenied)
            {
                return;
            }

            ErrorMessage = null;
            FiscalNote = null;
            // With skipFr no Z report prints, so the plain busy flag is used instead of the
            // printing message.
            if (skipFr)
            {
                IsBusy = true;
            }
            else
            {
                FiscalBusy = "Закрываем смену ФР: печатается Z-отчёт…";
            }

            ShiftCloseGate gate;
            try
            {
                gate = await fiscal.CloseForShiftAsync(skipFr);
            }
            catch (Exception ex)
            {
                // An exception becomes a Problem, so it reaches the same retry-or-skip question as
                // a reported problem.
                gate = new ShiftCloseGate.Problem(ex.Message);
            }
            finally
            {
                // Both flags are cleared whichever branch set them.
                FiscalBusy = null;
                IsBusy = false;
            }

            // The fiscal shift state may have changed after a Z report, so the line is refreshed.
            UpdateFiscalLine();
            switch (gate)
            {
                // Unpaid receipts stop the close. The list is shown and the store is not called.
                case ShiftCloseGate.Unpaid unpaid:
                    ShowUnpaid(unpaid.Receipts);
                    return;
                // The problem question offers RetryFrCloseAsync or CloseWithoutFrAsync.
                case ShiftCloseGate.Problem problem:
                    FiscalQuestion = new ShiftFiscalQuestion.CloseProblem(problem.Message);
                    return;
                // The Z report summary is kept and shown only after the store close succeeds. Any
                // other gate result falls through to the store close with no report.
                case ShiftCloseGate.Ready ready:
                    report = ready.Report;
                    break;
            }
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The counted cash and notes sent here are the same inputs the discrepancy preview
            // used.
            await _store.CloseAsync(MoneyInput.Parse(ClosingCashText), NullIfBlank(ClosingNotes));
            // After closing, the opening inputs are cleared for the next shift.
            OpeningCashText = string.Empty;
            OpeningNotes = string.Empty;
            ZReport = report;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await RefreshRightsIfDeniedAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Ввод ---

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPrimaryAction), nameof(ShowNameRequired), nameof(NameError))]
    public partial string CashierName { get; set; } = string.Empty;

    /// <summary>
    /// Each assignment runs OnOpeningCashTextChanged, which may rewrite the text.
    /// </summary>
    [ObservableProperty] public partial string OpeningCashText { get; set; } = string.Empty;

    [ObservableProperty] public partial string OpeningNotes { get; set; } = string.Empty;

    /// <summary>
    /// Every property derived from Discrepancy is listed here, so each keystroke updates the
    /// preview and the confirmation text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(DiscrepancyTitle),
        nameof(DiscrepancyFormatted),
        nameof(HasDiscrepancy),
        nameof(IsDiscrepancyZero),
        nameof(IsSurplus),
        nameof(IsShortage),
        nameof(DiscrepancyNote),
        nameof(CloseConfirmMessage))]
    public partial string ClosingCashText { get; set; } = string.Empty;

    [ObservableProperty] public partial string ClosingNotes { get; set; } = string.Empty;

    /// <summary>
    /// Normalises the typed amount. Reassigning re-enters this handler with the normalised text,
    /// and the recursion stops once that text maps to itself.
    /// </summary>
    partial void OnOpeningCashTextChanged(string value)
    {
        var display = MoneyInput.Display(MoneyInput.Sanitize(value));
        if (display != value)
        {
            OpeningCashText = display;
        }
    }

    /// <summary>
    /// Same normalisation for the counted cash.
    /// </summary>
    partial void OnClosingCashTextChanged(string value)
    {
        var display = MoneyInput.Display(MoneyInput.Sanitize(value));
        if (display != value)
        {
            ClosingCashText = display;
        }
    }

    /// <summary>Непробитые чеки, о которых спрашивает закрытие смены ФР.</summary>
    public ObservableCollection<UnpaidReceiptRow> UnpaidReceipts { get; } = [];

    /// <summary>Строки открытого отчёта ФР.</summary>
    public ObservableCollection<FiscalFact> FiscalReportFacts { get; } = [];

    /// <summary>
    /// Besides the primary button, IsBusy also disables the fiscal actions through CanFiscalAct.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPrimaryAction), nameof(CanFiscalAct))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// An error hides the fiscal note, so HasFiscalNote depends on this property too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(HasFiscalNote))]
    public partial string? ErrorMessage { get; set; }

    /// <summary>Выручка скрыта правом: экран не показывает выручку и расхождения.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(ShowRevenue), nameof(ShiftBlockTitle), nameof(ShowsExpectedFact), nameof(ShowsOpeningCashFact), nameof(ShowFiscalReports))]
    public partial bool HideRevenue { get; set; }

    /// <summary>
    /// These properties combine HideRevenue with shift state, so they are raised here rather than
    /// in the attribute list.
    /// </summary>
    partial void OnHideRevenueChanged(bool value)
    {
        OnPropertyChanged(nameof(CashCheckHint));
        OnPropertyChanged(nameof(ShowCashBreakdown));
        OnPropertyChanged(nameof(ShowLastShiftRevenue));
        OnPropertyChanged(nameof(HasLastShiftClosingCash));
        OnPropertyChanged(nameof(HasLastShiftCashDiff));
    }

    /// <summary>Подтверждение закрытия смены.</summary>
    [ObservableProperty] public partial bool IsCloseConfirmVisible { get; set; }

    // --- ФР: занятость, замечания, вопросы, отчёты ---

    /// <summary>Строка под кнопкой смены; null — свободен.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFiscalBusy), nameof(CanFiscalAct), nameof(CanPrimaryAction), nameof(ShowBottomBar))]
    public partial string? FiscalBusy { get; set; }

    /// <summary>Замечание ФР; снимается вручную.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFiscalNote), nameof(ShowBottomBar))]
    public partial string? FiscalNote { get; set; }

    /// <summary>Вопрос к кассиру по ФР.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsAlreadyOpenAsked),
        nameof(AlreadyOpenMessage),
        nameof(IsCloseProblemAsked),
        nameof(CloseProblemMessage),
        nameof(IsUnpaidAsked))]
    public partial ShiftFiscalQuestion? FiscalQuestion { get; set; }

    /// <summary>X- или кассовый отчёт на экране.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFiscalReport), nameof(FiscalReportTitle), nameof(FiscalReportFailure), nameof(HasFiscalReportFailure))]
    public partial ShiftFiscalReport? FiscalReport { get; set; }

    /// <summary>Z-отчёт последнего закрытия смены.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasZReport), nameof(ZReportLine))]
    public partial FiscalReportSummary? ZReport { get; set; }

    /// <summary>Строка о фискальной смене ФР.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFiscalBlock), nameof(ShowFiscalReports))]
    public partial string? FiscalShiftLine { get; set; }

    /// <summary>
    /// A non-null FiscalBusy both shows the progress line and blocks new actions.
    /// </summary>
    public bool HasFiscalBusy => FiscalBusy is not null;
    public bool CanFiscalAct => FiscalBusy is null && !IsBusy;
    /// <summary>
    /// An error takes precedence over the fiscal note in the same place.
    /// </summary>
    public bool HasFiscalNote => FiscalNote is not null && !HasError;
    public bool HasFiscalBlock => FiscalShiftLine is not null;

    /// <summary>Отчёты ФР скрываются вместе с выручкой.</summary>
    public bool ShowFiscalReports => HasFiscalBlock && ShowRevenue;

    /// <summary>
    /// The question kinds are mutually exclusive, because FiscalQuestion holds one value at a time.
    /// </summary>
    public bool IsAlreadyOpenAsked => FiscalQuestion is ShiftFiscalQuestion.AlreadyOpen;

    /// <summary>
    /// The moment the fiscal shift opened is turned into text from epoch seconds using the local
    /// time zone.
    /// </summary>
    public string? AlreadyOpenMessage => FiscalQuestion is ShiftFiscalQuestion.AlreadyOpen asked
        ? ShiftFiscal.AlreadyOpenQuestion(asked.OpenedAtEpochSec, TimeZoneInfo.Local)
        : null;

    public bool IsCloseProblemAsked => FiscalQuestion is ShiftFiscalQuestion.CloseProblem;

    /// <summary>
    /// The problem text from the gate is wrapped for display.
    /// </summary>
    public string? CloseProblemMessage => FiscalQuestion is ShiftFiscalQuestion.CloseProblem asked
        ? ShiftFiscal.CloseProblemText(asked.Message)
        : null;

    public bool IsUnpaidAsked => FiscalQuestion is ShiftFiscalQuestion.Unpaid;

    public bool HasFiscalReport => FiscalReport is not null;
    /// <summary>
    /// Failed and any other value fall back to the "not received" title.
    /// </summary>
    public string FiscalReportTitle => FiscalReport switch
    {
        ShiftFiscalReport.X => "X-отчёт",
        ShiftFiscalReport.Cash => "Отчёт по наличным",
        _ => "Отчёт не получен",
    };
    /// <summary>
    /// Null unless the report is a failure, which makes HasFiscalReportFailure false for successful
    /// reports.
    /// </summary>
    public string? FiscalReportFailure => (FiscalReport as ShiftFiscalReport.Failed)?.Message;
    public bool HasFiscalReportFailure => FiscalReportFailure is not null;

    public bool HasZReport => ZReport is not null;
    /// <summary>
    /// The Z report summary becomes one line through ShiftFiscal.ReportLine.
    /// </summary>
    public string? ZReportLine => ZReport is { } report ? ShiftFiscal.ReportLine(report) : null;

    /// <summary>
    /// Posted to the UI thread so that FiscalShiftLine and its bindings are updated there.
    /// </summary>
    private void OnRegistrarChanged(object? sender, EventArgs e) =>
        UiThread.Post(UpdateFiscalLine);

    /// <summary>
    /// Null when there is no fiscal registrar, which hides the fiscal block and the reports.
    /// </summary>
    private void UpdateFiscalLine() =>
        FiscalShiftLine = _fiscal is null
            ? null
            : ShiftFiscal.FiscalShiftLine(_fiscal.Active, _fiscal.Services.Registrar.Current, TimeZoneInfo.Local);

    /// <summary>Открытие смены ФР.</summary>
    private async Task FiscalOpenAsync(FiscalIfOpen ifOpen)
    {
        // Opening the fiscal shift is skipped without an active registrar.
        var fiscal = _fiscal;
        if (fiscal is null || !fiscal.Active)
        {
            return;
        }

        // While this message is set, CanPrimaryAction and CanFiscalAct are false.
        FiscalBusy = "Открываем смену ФР…";
        FiscalNote = null;
        FiscalShiftOutcome outcome;
        try
        {
            // ifOpen tells the registrar what to do when a fiscal shift is already open: ask,
            // restart or keep.
            outcome = await fiscal.OpenForShiftAsync(ifOpen);
        }
        catch (Exception ex)
        {
            // An exception becomes a Failed outcome so that OpenNote can report it like any other
            // failure.
            outcome = new FiscalShiftOutcome.Failed(ex.Message, null, false, false);
        }
        finally
        {
            FiscalBusy = null;
        }

        // Only AlreadyOpen becomes a question; every other outcome clears a previous question.
        FiscalQuestion = outcome is FiscalShiftOutcome.AlreadyOpen opened
            ? new ShiftFiscalQuestion.AlreadyOpen(opened.OpenedAtEpochSec)
            : null;
        // Every outcome, success included, goes through OpenNote, which decides the note text.
        FiscalNote = ShiftFiscal.OpenNote(outcome);
        UpdateFiscalLine();
    }

    /// <summary>
    /// Restart answers the AlreadyOpen question, and the question is cleared before the call.
    /// </summary>
    [RelayCommand]
    private Task RestartFrShiftAsync()
    {
        FiscalQuestion = null;
        return FiscalOpenAsync(FiscalIfOpen.Restart);
    }

    /// <summary>
    /// Keep leaves the existing fiscal shift open.
    /// </summary>
    [RelayCommand]
    private Task KeepFrShiftAsync()
    {
        FiscalQuestion = null;
        return FiscalOpenAsync(FiscalIfOpen.Keep);
    }

    /// <summary>
    /// Retry runs the whole close again, including the rights re-read and the gate.
    /// </summary>
    [RelayCommand] private Task RetryFrCloseAsync() { FiscalQuestion = null; return CloseShiftAsync(false); }
    /// <summary>
    /// skipFr still goes through CloseForShiftAsync, so an Unpaid or Problem result can still stop
    /// the close.
    /// </summary>
    [RelayCommand] private Task CloseWithoutFrAsync() { FiscalQuestion = null; return CloseShiftAsync(skipFr: true); }
    [RelayCommand] private void DismissFiscalQuestion() => FiscalQuestion = null;
    [RelayCommand] private void DismissFiscalNote() => FiscalNote = null;

    /// <summary>Помечает чек неоплаченным и обновляет список.</summary>
    [RelayCommand]
    private void MarkUnpaid(UnpaidReceiptRow? row)
    {
        // A null row or a missing registrar does nothing.
        if (_fiscal is null || row is null)
        {
            return;
        }

        // The receipt is marked by its external id, and the list is then re-read from the
        // registrar rather than edited locally.
        _fiscal.MarkUnpaid(row.Receipt.ExternalId);
        var left = _fiscal.UnpaidReceipts();
        // Once none remain, the question closes. The close does not resume on its own, so the
        // cashier presses close again.
        if (left.Count == 0)
        {
            FiscalQuestion = null;
            UnpaidReceipts.Clear();
        }
        else
        {
            ShowUnpaid(left);
        }
    }

    private void ShowUnpaid(IReadOnlyList<UnpaidReceipt> receipts)
    {
        // The list is rebuilt from scratch and the question is set after it, so the rows are in
        // place when IsUnpaidAsked turns true.
        UnpaidReceipts.Clear();
        foreach (var receipt in receipts)
        {
            var line = ShiftFiscal.UnpaidLine(receipt);
            // Only the first character is uppercased, with the invariant culture; the rest is
            // kept.
            UnpaidReceipts.Add(new UnpaidReceiptRow(receipt, char.ToUpperInvariant(line[0]) + line[1..]));
        }

        FiscalQuestion = new ShiftFiscalQuestion.Unpaid();
    }

    [RelayCommand] private Task XReportAsync() => ReportAsync(async fiscal =>
    {
        var report = await fiscal.XReportAsync();
        // Ok becomes an X report and Failed becomes a failure. Any other result gives null, which
        // clears the report display.
        return report switch
        {
            FiscalReportOutcome<FiscalReportSummary>.Ok ok => (ShiftFiscalReport?)new ShiftFiscalReport.X(ok.Data),
            FiscalReportOutcome<FiscalReportSummary>.Failed failed => new ShiftFiscalReport.Failed(failed.Message),
            _ => null,
        };
    });

    [RelayCommand] private Task CashReportAsync() => ReportAsync(async fiscal =>
    {
        var report = await fiscal.CashReportAsync();
        // The cast on the first arm gives the switch the common type ShiftFiscalReport?.
        return report switch
        {
            FiscalReportOutcome<FiscalCashReport>.Ok ok => (ShiftFiscalReport?)new ShiftFiscalReport.Cash(ok.Data),
            FiscalReportOutcome<FiscalCashReport>.Failed failed => new ShiftFiscalReport.Failed(failed.Message),
            _ => null,
        };
    });

    /// <summary>
    /// Only the report is cleared; FiscalReportFacts keeps its rows until the next report replaces
    /// them.
    /// </summary>
    [RelayCommand] private void DismissReport() => FiscalReport = null;

    private async Task ReportAsync(Func<ShiftFiscal, Task<ShiftFiscalReport?>> load)
    {
        // Only a running fiscal action blocks a report; IsBusy is not checked here.
        if (_fiscal is null || FiscalBusy is not null)
        {
            return;
        }

        FiscalBusy = "ФР печатает отчёт…";
        ShiftFiscalReport? report;
        try
        {
            report = await load(_fiscal);
        }
        catch (Exception ex)
        {
            // A thrown exception is shown as a failed report with its message.
            report = new ShiftFiscalReport.Failed(ex.Message);
        }
        finally
        {
            FiscalBusy = null;
        }

        // The rows are rebuilt before FiscalReport is set, so they are ready when HasFiscalReport
        // turns true.
        FiscalReportFacts.Clear();
        foreach (var fact in ReportFacts(report))
        {
            FiscalReportFacts.Add(fact);
        }

        FiscalReport = report;
    }

    /// <summary>Строки отчёта для экрана.</summary>
    internal static IReadOnlyList<FiscalFact> ReportFacts(ShiftFiscalReport? report)
    {
        switch (report)
        {
            case ShiftFiscalReport.X x:
            {
                var summary = x.Summary;
                // The capacity of 5 covers the optional shift row plus four fixed rows.
                var facts = new List<FiscalFact>(5);
                // The fiscal shift number row appears only when the summary has one.
                if (summary.ShiftNumber is { } number)
                {
                    facts.Add(new FiscalFact("Смена ФР", "№ " + number.ToString(CultureInfo.InvariantCulture)));
                }

                facts.Add(new FiscalFact("Чеков продажи", summary.IncomeCount.ToString(CultureInfo.InvariantCulture)));
                facts.Add(new FiscalFact("Продажи", ShiftFiscal.Money(summary.IncomeSum)));
                facts.Add(new FiscalFact("Чеков возврата", summary.RefundCount.ToString(CultureInfo.InvariantCulture)));
                facts.Add(new FiscalFact("Возвраты", ShiftFiscal.Money(summary.RefundSum)));
                return facts;
            }
            // One row per cash operation, in the report's order, followed by the counter total as
            // the last row.
            case ShiftFiscalReport.Cash cash:
                return
                [
                    .. cash.Report.Operations.Select(op => new FiscalFact(ShiftFiscal.CashOperationTitle(op.Kind), ShiftFiscal.Money(op.Amount))),
                    new FiscalFact("Наличных по счётчику ФР", ShiftFiscal.Money(cash.Report.TotalCash)),
                ];
            // A failure or no report yields no rows.
            default:
                return [];
        }
    }

    /// <summary>Отписка от событий регистратора.</summary>
    public void Release()
    {
        // Only the registrar handler is removed here.
        if (_fiscal is not null)
        {
            _fiscal.Services.Registrar.Changed -= OnRegistrarChanged;
        }
    }

    /// <summary>
    /// Only an ApiException with status 403 re-reads rights; the error message stays on screen.
    /// Other failures leave rights untouched.
    /// </summary>
    private async Task RefreshRightsIfDeniedAsync(Exception ex)
    {
        // Право могли снять уже после входа — экран перечитывает права сам.
        if (ex is ApiException { Status: 403 } && _refreshRights is not null)
        {
            await _refreshRights();
        }
    }

    /// <summary>
    /// Every property derived from Current or IsOpen must be listed here, or its binding keeps a
    /// stale value after the store changes.
    /// </summary>
    private void OnShiftChanged()
    {
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(IsClosed));
        OnPropertyChanged(nameof(ShowPrimaryAction));
        OnPropertyChanged(nameof(ShowBottomBar));
        OnPropertyChanged(nameof(PrimaryActionTitle));
        OnPropertyChanged(nameof(CanPrimaryAction));
        OnPropertyChanged(nameof(HasLastShift));
        OnPropertyChanged(nameof(ShowLastShiftRevenue));
        OnPropertyChanged(nameof(LastShiftNumber));
        OnPropertyChanged(nameof(LastShiftClosedAt));
        OnPropertyChanged(nameof(LastShiftRevenue));
        OnPropertyChanged(nameof(ShiftNumberTitle));
        OnPropertyChanged(nameof(RevenueCaption));
        OnPropertyChanged(nameof(ShiftBlockTitle));
        OnPropertyChanged(nameof(CurrentCashierName));
        OnPropertyChanged(nameof(OpenedAtFormatted));
        OnPropertyChanged(nameof(OpeningCashFormatted));
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(CashFormatted));
        OnPropertyChanged(nameof(CardFormatted));
        OnPropertyChanged(nameof(TransferFormatted));
        OnPropertyChanged(nameof(QrcodeFormatted));
        OnPropertyChanged(nameof(MixedFormatted));
        OnPropertyChanged(nameof(OnlineFormatted));
        OnPropertyChanged(nameof(OrdersFormatted));
        OnPropertyChanged(nameof(ExpectedCashFormatted));
        OnPropertyChanged(nameof(DiscrepancyTitle));
        OnPropertyChanged(nameof(DiscrepancyFormatted));
        OnPropertyChanged(nameof(HasDiscrepancy));
        OnPropertyChanged(nameof(IsDiscrepancyZero));
        OnPropertyChanged(nameof(IsSurplus));
        OnPropertyChanged(nameof(IsShortage));
        OnPropertyChanged(nameof(DiscrepancyNote));
        OnPropertyChanged(nameof(CloseConfirmMessage));
        OnPropertyChanged(nameof(CashCheckHint));
        OnPropertyChanged(nameof(ExpectedCashSigned));
        OnPropertyChanged(nameof(IsExpectedCashNegative));
        OnPropertyChanged(nameof(ShowsExpectedFact));
        OnPropertyChanged(nameof(ShowsOpeningCashFact));
        OnPropertyChanged(nameof(CashRefundsSigned));
        OnPropertyChanged(nameof(HasCashRefunds));
        OnPropertyChanged(nameof(CashPayoutsSigned));
        OnPropertyChanged(nameof(CashExpensesSigned));
        OnPropertyChanged(nameof(LastShiftCashDiffValue));
        OnPropertyChanged(nameof(IsLastShiftShortage));
        OnPropertyChanged(nameof(HasCashBreakdown));
        OnPropertyChanged(nameof(ShowCashBreakdown));
        OnPropertyChanged(nameof(CashRefundsFormatted));
        OnPropertyChanged(nameof(CashPayoutsFormatted));
        OnPropertyChanged(nameof(CashExpensesFormatted));
        OnPropertyChanged(nameof(HasTransferOutflows));
        OnPropertyChanged(nameof(TransferPayoutsFormatted));
        OnPropertyChanged(nameof(TransferExpensesFormatted));
        OnPropertyChanged(nameof(HasLastShiftClosingCash));
        OnPropertyChanged(nameof(LastShiftExpectedCashFormatted));
        OnPropertyChanged(nameof(LastShiftClosingCashFormatted));
        OnPropertyChanged(nameof(HasLastShiftCashDiff));
        OnPropertyChanged(nameof(IsLastShiftCashDiffZero));
        OnPropertyChanged(nameof(LastShiftCashDiffTitle));
        OnPropertyChanged(nameof(LastShiftCashDiffFormatted));
    }

    /// <summary>
    /// Blank text becomes null and other text is trimmed. For example, "  note  " becomes "note".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A missing moment shows "—"; otherwise RuFormat.DateTime formats it.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value) =>
        value is { } date ? RuFormat.DateTime(date) : "—";
}
