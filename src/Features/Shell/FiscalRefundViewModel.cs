/*
 * View model for the fiscal-register refund screen: it mirrors the refund service's task list into
 * rows and shows one task as a card, either the one chosen or the only one in the list. It also
 * runs refund attempts that end in a notice. Busy, Notice, the task count and the selection decide
 * whether the empty, list, card or notice view shows, and a busy state hides all four. Every
 * attempt goes through AttemptAsync, which sets Busy, awaits the service, turns the outcome into a
 * notice and resyncs. List changes arrive from the TasksChanged event and from the reload in Open;
 * both are posted to the UI thread and ignored after Dispose.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Shell;

/// <summary>
/// Экран «Возврат на ФР».
///
/// <para>Три вида, по тому, что на самом деле в списке: пусто / один чек / несколько. При одном чеке
/// он сразу показан карточкой, без списка.</para>
/// </summary>
public sealed partial class FiscalRefundViewModel : ObservableObject, IDisposable
{
    public const string Title = "Возврат на ФР";
    public const string BusyRefund = "Пробиваем чек возврата…";
    public const string BusyAddCash = "Вносим наличные на ФР и пробиваем чек возврата…";
    public const string MessageFailed = "Не получилось. Повторите.";
    /// <summary>
    /// Shown as a failed notice when the service reports the Taken outcome.
    /// </summary>
    public const string MessageTaken = "Этот возврат уже оформляет другая касса или его отозвали.";
    /// <summary>
    /// NoticeOf falls back to this text for any outcome type it does not match by name.
    /// </summary>
    public const string MessageNoDevice =
        "Эта касса не пробивает чеки на ФР: включите это в Настройках → «Фискальный регистратор».";
    public const string MessageUnknownTask =
        "Чек возврата по этому заданию уже уходил на ФР, а ответа не было. Касса спросит ФР, " +
        "пробит ли он; если нет — пробьёт. Деньги гостю пока не отдавайте.";

    private readonly FiscalRefundService _refunds;
    private readonly ShiftFiscal _shift;
    private readonly FiscalRegistrar _registrar;
    private readonly Func<string, int>? _kickDrawer;
    private readonly TimeZoneInfo _zone;

    /// <summary>
    /// Snapshot of the service's tasks taken in Sync; all view flags read this copy rather than the
    /// service.
    /// </summary>
    private IReadOnlyList<FiscalTaskDto> _tasks = Array.Empty<FiscalTaskDto>();
    /// <summary>
    /// Ids of tasks whose ExternalId is in the service's pending set. It is recomputed only after a
    /// reload or an attempt, not in Sync, so row flags change only then.
    /// </summary>
    private IReadOnlySet<string> _unknownIds = new HashSet<string>();
    /// <summary>
    /// May name a task that is not in the list; Selected then falls back to the single task or to
    /// null.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// Task and outcome of the latest attempt, kept so ApplyCurrencySign can rebuild the notice
    /// text with the new money format.
    /// </summary>
    private (FiscalTaskDto Task, FiscalRefundOutcome Outcome)? _last;
    /// <summary>
    /// Checked after awaits and inside posted callbacks, so a disposed screen's state is not
    /// touched.
    /// </summary>
    private bool _disposed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowList), nameof(ShowTask))]
    private bool _isOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBusy), nameof(ShowNotice), nameof(ShowEmpty),
         nameof(ShowList), nameof(ShowTask))]
    private string? _busy;

    /// <summary>
    /// The change notifications listed here omit HasNoticeSecondary, which NotifyTask raises
    /// instead.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(ShowNotice), nameof(ShowEmpty), nameof(ShowList), nameof(ShowTask),
         nameof(NoticeTitle), nameof(NoticeText), nameof(NoticePrimary), nameof(HasNoticePrimary),
         nameof(NoticeSecondary), nameof(NoticeFailedHint))]
    private RefundNotice? _notice;

    public ObservableCollection<FiscalRefundRow> Rows { get; } = new();

    /// <summary>
    /// The zone defaults to the local one. The constructor subscribes and calls Sync once, so rows
    /// exist before Open.
    /// </summary>
    public FiscalRefundViewModel(FiscalRefundService refunds, ShiftFiscal shift, FiscalRegistrar registrar,
        Func<string, int>? kickDrawer = null, TimeZoneInfo? zone = null)
    {
        _refunds = refunds;
        _shift = shift;
        _registrar = registrar;
        _kickDrawer = kickDrawer;
        _zone = zone ?? TimeZoneInfo.Local;

        _refunds.TasksChanged += OnTasksChanged;
        Sync();
    }

    public bool HasBusy => Busy is not null;

    public bool ShowNotice => Busy is null && Notice is not null;

    /// <summary>
    /// Порядок важен: занятое — результат — пустой список — список — один чек.
    /// </summary>
    public bool ShowEmpty => Busy is null && Notice is null && _tasks.Count == 0;

    public bool ShowList => Busy is null && Notice is null && _tasks.Count > 0 && Selected is null;

    public bool ShowTask => Busy is null && Notice is null && Selected is not null;

    /// <summary>
    /// Uses the chosen id if that task is still listed, otherwise the only task when exactly one
    /// exists. For example, with _selectedId "b" and tasks [a], the card shows a; with tasks [a, c]
    /// and no choice, the result is null and the list shows.
    /// </summary>
    public FiscalTaskDto? Selected =>
        _tasks.FirstOrDefault(t => t.Id == _selectedId) ?? (_tasks.Count == 1 ? _tasks[0] : null);

    public string TaskTitle => Selected is { } task ? TitleOf(task) : string.Empty;
    public string TaskAmount => Selected is { } task ? ShiftFiscal.Money(task.Amount) : string.Empty;
    public string TaskPaidLine => Selected is { } task ? PaidLine(task) : string.Empty;
    public string TaskReceiptLine => Selected is { } task ? ReceiptLine(task, _zone) : string.Empty;

    public string? TaskRequestedLine => Selected is { } task ? RequestedLine(task, _zone) : null;

    public bool HasTaskRequestedLine => TaskRequestedLine is not null;

    /// <summary>
    /// True when the selected task's refund was sent to the register without an answer; the card
    /// then offers a recheck instead of a refund.
    /// </summary>
    public bool TaskUnknown => Selected is { } task && _unknownIds.Contains(task.Id);

    public bool TaskKnown => !TaskUnknown;

    public string TaskHint => Selected is { } task ? Hint(task) : string.Empty;

    public string RefundText => TaskUnknown ? "Проверить ещё раз" : "Пробить чек возврата";

    /// <summary>
    /// Matches the branch in Back: with more than one task, Back returns to the list.
    /// </summary>
    public string BackText => _tasks.Count > 1 ? "К списку" : "Позже";

    public string NoticeTitle => Notice switch
    {
        RefundNotice.Done => "Чек возврата пробит",
        RefundNotice.NotEnough => "На ФР не хватает наличных",
        RefundNotice.Unknown => "Неизвестно, пробит ли чек возврата",
        RefundNotice.Failed => "Чек возврата не пробит",
        _ => string.Empty,
    };

    public string NoticeText => Notice?.Text ?? string.Empty;

    /// <summary>
    /// A NotEnough notice without a shortfall gets no primary button, because the pattern needs a
    /// non-null Shortfall.
    /// </summary>
    public string? NoticePrimary => Notice switch
    {
        RefundNotice.Done => "Готово",
        RefundNotice.NotEnough { Shortfall: { } shortfall } => AddCashTitle(shortfall),
        RefundNotice.Unknown => "Проверить ещё раз",
        _ => null,
    };

    public bool HasNoticePrimary => NoticePrimary is not null;

    /// <summary>
    /// Done has no secondary button. NotEnough without a shortfall offers only "Понятно"; otherwise
    /// "Позже" sits next to the add-cash button.
    /// </summary>
    public string? NoticeSecondary => Notice switch
    {
        RefundNotice.Done => null,
        RefundNotice.NotEnough { Shortfall: null } => "Понятно",
        RefundNotice.NotEnough => "Позже",
        RefundNotice.Unknown => "Позже",
        _ => "Понятно",
    };

    public bool HasNoticeSecondary => NoticeSecondary is not null;

    public bool NoticeFailedHint => Notice is RefundNotice.Failed;

    /// <summary>
    /// Clears any notice and shows the current snapshot at once. The refresh is started but not
    /// awaited, and its result arrives through ReloadAsync.
    /// </summary>
    public void Open(string? taskId)
    {
        _selectedId = taskId;
        Notice = null;
        IsOpen = true;
        NotifyTask();
        _ = ReloadAsync();
    }

    [RelayCommand]
    private void Close()
    {
        // Ignored while an attempt is running, so the busy view cannot be closed midway.
        if (Busy is not null) return;
        IsOpen = false;
        _selectedId = null;
        Notice = null;
        NotifyTask();
    }

    [RelayCommand]
    private void Select(FiscalRefundRow? row)
    {
        if (Busy is not null || row is null) return;
        _selectedId = row.Task.Id;
        Notice = null;
        NotifyTask();
    }

    /// <remarks>
    /// При нескольких чеках «Назад» возвращает к списку, иначе закрывает экран.
    /// </remarks>
    [RelayCommand]
    private void Back()
    {
        // The busy check is needed only here; Close checks Busy itself.
        if (_tasks.Count > 1)
        {
            if (Busy is not null) return;
            _selectedId = null;
            Notice = null;
            NotifyTask();
            return;
        }

        Close();
    }

    [RelayCommand]
    private Task RefundAsync()
    {
        // Reads the selection at call time, and the lambda uses this captured task's Id.
        var task = Selected;
        return task is null
            ? Task.CompletedTask
            : AttemptAsync(task, BusyRefund, () => _refunds.RefundAsync(task.Id, _shift.Context()));
    }

    [RelayCommand]
    private Task NoticePrimaryAsync()
    {
        switch (Notice)
        {
            // "Готово" on a done notice closes the screen.
            case RefundNotice.Done:
                Close();
                return Task.CompletedTask;
            case RefundNotice.NotEnough { TaskId: var id, Shortfall: { } shortfall }:
                // The task is looked up again by the id stored in the notice; if it has left the
                // list, the button does nothing.
                if (_tasks.FirstOrDefault(t => t.Id == id) is { } notEnough)
                    return AttemptAsync(notEnough, BusyAddCash,
                        () => _refunds.AddCashAndRefundAsync(notEnough.Id, shortfall, _shift.Context()));
                break;
            case RefundNotice.Unknown { TaskId: var id }:
                if (_tasks.FirstOrDefault(t => t.Id == id) is { } unknown)
                    return AttemptAsync(unknown, BusyRefund, () => _refunds.RefundAsync(unknown.Id, _shift.Context()));
                break;
        }

        return Task.CompletedTask;
    }

    /// <remarks>
    /// «Позже» закрывает экран, «Понятно» возвращает к карточке.
    /// </remarks>
    [RelayCommand]
    private void DismissNotice()
    {
        if (Busy is not null) return;

        // Unknown and NotEnough-with-shortfall notices offer "Позже", which closes the screen.
        // Every other notice clears, returning to the card, list or empty view.
        if (Notice is RefundNotice.Unknown or RefundNotice.NotEnough { Shortfall: not null })
            Close();
        else
        {
            Notice = null;
            NotifyTask();
        }
    }

    private async Task AttemptAsync(FiscalTaskDto task, string busy, Func<Task<FiscalRefundOutcome>> block)
    {
        // Busy doubles as a reentrancy guard: a second attempt while one runs is dropped.
        if (Busy is not null) return;

        // Pins the selection to this task; Sync keeps it even if the task leaves the list, because
        // Busy is set.
        _selectedId = task.Id;
        Notice = null;
        Busy = busy;

        FiscalRefundOutcome outcome;
        try
        {
            outcome = await block();
        }
        catch (Exception ex)
        {
            AppLog.Error("fiscal", $"чек возврата {task.Id}: {ex.Message}");
            // Any exception becomes a Failed outcome carrying its message, or MessageFailed when
            // the message is empty.
            outcome = new FiscalRefundOutcome.Failed(string.IsNullOrEmpty(ex.Message) ? MessageFailed : ex.Message);
        }

        // Ящик открывается только после пробитого чека возврата.
        if (outcome is FiscalRefundOutcome.Done)
            OpenDrawerFor(task);

        // Экран уже убран — его состояние не трогаем.
        if (_disposed) return;

        // The pending set is recomputed before Sync so the rebuilt rows carry current unknown
        // flags. Busy is cleared before Notice is set, so ShowNotice turns true.
        _unknownIds = UnknownTaskIds();
        Busy = null;
        _last = (task, outcome);
        Notice = NoticeOf(task, outcome);
        Sync();
    }

    private void OpenDrawerFor(FiscalTaskDto task)
    {
        // Skips the drawer when no cash is paid back, when the register profile's DrawerOnFr is
        // true, or when no kick callback was given. A null profile does not skip it.
        if (CashBack(task) <= 0 || _registrar.Current.Profile?.DrawerOnFr == true || _kickDrawer is null)
            return;
        try
        {
            // The key is "refund-" plus the task id; the returned int is ignored.
            _kickDrawer($"refund-{task.Id}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("fiscal", $"ящик после чека возврата не открыт: {ex.Message}");
        }
    }

    /// <remarks>
    /// После обновления списка неразобранные задания и строки пересобираются в потоке интерфейса.
    /// </remarks>
    private async Task ReloadAsync()
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // rebuild below is posted.
        await _refunds.RefreshAsync().ConfigureAwait(false);
        UiThread.Post(() =>
        {
            if (_disposed) return;
            _unknownIds = UnknownTaskIds();
            Sync();
        });
    }

    private HashSet<string> UnknownTaskIds()
    {
        var pending = _refunds.PendingIds();
        // Matches the pending set against ExternalId but returns Id, the key the rest of the class
        // uses; ids are compared ordinally.
        return _refunds.Tasks.Where(t => pending.Contains(t.ExternalId)).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
    }

    private void OnTasksChanged(object? sender, EventArgs e)
    {
        UiThread.Post(() =>
        {
            if (!_disposed) Sync();
        });
    }

    private void Sync()
    {
        _tasks = _refunds.Tasks;

        // Выбранное задание пропало из списка — выбор сбрасывается, если не идёт попытка.
        var selected = _selectedId;
        // A vanished selection is kept during an attempt so the result stays tied to its task.
        if (selected is not null && Busy is null && _tasks.All(t => t.Id != selected))
            _selectedId = null;

        var rows = _tasks
            .Select(t => new FiscalRefundRow(t, TitleOf(t), ShiftFiscal.Money(t.Amount), _unknownIds.Contains(t.Id)))
            .ToList();

        // The collection is cleared and refilled only when the new rows differ by element equality
        // from the current ones.
        if (!rows.SequenceEqual(Rows))
        {
            Rows.Clear();
            foreach (var row in rows)
                Rows.Add(row);
        }

        NotifyTask();
    }

    /// <remarks>
    /// При одном чеке <c>Selected</c> сам становится этим чеком, поэтому уведомляется всё сразу.
    /// </remarks>
    private void NotifyTask()
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(ShowTask));
        OnPropertyChanged(nameof(TaskTitle));
        OnPropertyChanged(nameof(TaskAmount));
        OnPropertyChanged(nameof(TaskPaidLine));
        OnPropertyChanged(nameof(TaskReceiptLine));
        OnPropertyChanged(nameof(TaskRequestedLine));
        OnPropertyChanged(nameof(HasTaskRequestedLine));
        OnPropertyChanged(nameof(TaskUnknown));
        OnPropertyChanged(nameof(TaskKnown));
        OnPropertyChanged(nameof(TaskHint));
        OnPropertyChanged(nameof(RefundText));
        OnPropertyChanged(nameof(BackText));
        OnPropertyChanged(nameof(HasNoticeSecondary));
    }

    /// <summary>
    /// Пересобирает строки списка и текст результата после смены знака валюты.
    /// </summary>
    public void ApplyCurrencySign()
    {
        // Clearing first makes the comparison in Sync fail, so every row is rebuilt with the new
        // money strings.
        Rows.Clear();
        Sync();
        // The notice text is rebuilt only while a notice is shown.
        if (Notice is not null && _last is var (task, outcome))
            Notice = NoticeOf(task, outcome);
    }

    public void Dispose()
    {
        _disposed = true;
        _refunds.TasksChanged -= OnTasksChanged;
    }

    /// <summary>
    /// A task counts as tied to a paid order when it carries at least one payment record, of any
    /// amount.
    /// </summary>
    internal static bool ForPaidOrder(FiscalTaskDto task) => task.Payments.Count > 0;

    /// <summary>
    /// For a paid task with order 12 at place "Hall", the title is "Заказ № 12 · Hall". Without
    /// payments but with FD 345 and order 12, it is "Чек № 345 без оплаты · заказ № 12".
    /// </summary>
    internal static string TitleOf(FiscalTaskDto task)
    {
        var order = task.Order;
        if (ForPaidOrder(task) && order?.Number is { } number)
            return string.IsNullOrWhiteSpace(order.Place) ? $"Заказ № {number}" : $"Заказ № {number} · {order.Place}";

        var fd = task.Receipt.FdNumber is { } fdNumber
            ? $"Чек № {fdNumber} без оплаты"
            : "Чек без оплаты";
        return order?.Number is { } orderNumber ? $"{fd} · заказ № {orderNumber}" : fd;
    }

    /// <summary>Наличными отдаётся только то, чем заплатили наличными.</summary>
    internal static long CashBack(FiscalTaskDto task) =>
        task.Payments.Where(p => PaymentMethods.Parse(p.Method) == PaymentMethod.Cash).Sum(p => p.Amount);

    internal static string PaidLine(FiscalTaskDto task)
    {
        // Zero and negative amounts are left out. One payment gives a plain method phrase; several
        // list each method with its amount.
        var paid = task.Payments.Where(p => p.Amount > 0).ToList();
        if (paid.Count == 0) return "Оплата по чеку не записана";
        if (paid.Count == 1)
            return PaymentMethods.Parse(paid[0].Method) switch
            {
                PaymentMethod.Cash => "Оплачен наличными",
                PaymentMethod.Card => "Оплачен картой",
                PaymentMethod.Transfer => "Оплачен переводом",
                PaymentMethod.QrCode => "Оплачен по QR-коду",
                _ => "Оплачен",
            };
        return "Оплачен: " + string.Join(", ", paid.Select(p =>
        {
            var parsed = PaymentMethods.Parse(p.Method);
            // Unknown and mixed methods show the raw method string instead of a title.
            var label = parsed == PaymentMethod.Unknown || parsed == PaymentMethod.Mixed
                ? p.Method : PaymentMethods.Title(parsed);
            return $"{label} {ShiftFiscal.Money(p.Amount)}";
        }));
    }

    private static string? Stamp(string? iso, TimeZoneInfo zone)
    {
        // A timestamp without an offset is read as UTC, converted to the zone and shown as "dd.MM,
        // HH:mm". A null or unparseable value gives null, and callers then drop that part.
        if (iso is null || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return null;
        return TimeZoneInfo.ConvertTime(at, zone).ToString("dd.MM, HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Чек продажи, на который возвращают: номер, когда пробила, каким аппаратом.</summary>
    internal static string ReceiptLine(FiscalTaskDto task, TimeZoneInfo zone)
    {
        // A missing fiscal document number shows as "—". The time and the device name are added
        // only when present.
        var parts = new List<string> { "Чек продажи № " + (task.Receipt.FdNumber?.ToString(CultureInfo.InvariantCulture) ?? "—") };
        if (Stamp(task.Receipt.PrintedAt, zone) is { } at) parts.Add(at);
        if (!string.IsNullOrWhiteSpace(task.Receipt.DeviceName)) parts.Add($"касса «{task.Receipt.DeviceName}»");
        return string.Join(" · ", parts);
    }

    internal static string? RequestedLine(FiscalTaskDto task, TimeZoneInfo zone)
    {
        // A blank requester counts as absent. When both the requester and the time are absent, the
        // result is null and the line is hidden.
        var by = string.IsNullOrWhiteSpace(task.RequestedBy) ? null : task.RequestedBy;
        var at = Stamp(task.RequestedAt, zone);
        return (by, at) switch
        {
            (not null, not null) => $"Запросил {by} · {at}",
            (not null, null) => $"Запросил {by}",
            (null, not null) => $"Запрошен {at}",
            _ => null,
        };
    }

    internal static string Hint(FiscalTaskDto task) => ForPaidOrder(task)
        ? "Касса пробьёт на регистраторе чек возврата. После этого заказ будет отменён, а оплата — записана возвращённой."
        : "Касса пробьёт на регистраторе чек возврата. Заказ при этом не меняется: оплаты по этому чеку нет.";

    internal static string DoneText(FiscalTaskDto task, FiscalRefundOutcome.Done outcome)
    {
        var number = outcome.FdNumber is { } fd ? $"Чек возврата № {fd} пробит." : "Чек возврата пробит.";
        var cash = CashBack(task);
        // For a paid task of amount 800 with 500 in cash, 500 is below 800 but positive, so the
        // text gives 500 in cash and says to return the rest the same way. With 800 or more in
        // cash, all of it goes back in cash.
        var back = !ForPaidOrder(task)
            ? "Оплата по этому чеку не была записана. Если гость платил — верните ему деньги."
            : cash >= task.Amount
                ? $"Отдайте гостю наличными {ShiftFiscal.Money(cash)}."
                : cash > 0
                    ? $"Наличными к выдаче: {ShiftFiscal.Money(cash)}. Остальное оплачено не наличными — верните тем же способом."
                    : "Оплата была не наличными — верните деньги тем же способом.";
        return $"{number} {back}";
    }

    /// <summary>
    /// The exact figures appear only when both OnFr and Shortfall are known; otherwise the text
    /// points to the cash report.
    /// </summary>
    internal static string NotEnoughText(FiscalRefundOutcome.NotEnoughCash outcome) =>
        outcome.OnFr is { } onFr && outcome.Shortfall is { } shortfall
            ? $"На ФР учтено {ShiftFiscal.Money(onFr)}, для возврата нужно {ShiftFiscal.Money(outcome.Needed)}. " +
              $"Положите в ящик {ShiftFiscal.Money(shortfall)} и нажмите «{AddCashTitle(shortfall)}»."
            : $"На ФР учтено меньше наличных, чем сумма возврата {ShiftFiscal.Money(outcome.Needed)}. " +
              "Посмотрите «Отчёт по наличным» на экране смены и повторите.";

    internal static string AddCashTitle(long shortfall) => $"Внести на ФР {ShiftFiscal.Money(shortfall)}";

    /// <summary>
    /// Taken maps to a failed notice with MessageTaken. NotEnough and Unknown notices keep the task
    /// id, so the primary button can retry that task.
    /// </summary>
    internal static RefundNotice NoticeOf(FiscalTaskDto task, FiscalRefundOutcome outcome) => outcome switch
    {
        FiscalRefundOutcome.Done done => new RefundNotice.Done(DoneText(task, done)),
        FiscalRefundOutcome.NotEnoughCash s => new RefundNotice.NotEnough(NotEnoughText(s), task.Id, s.Shortfall),
        FiscalRefundOutcome.Failed f => new RefundNotice.Failed(f.Message),
        FiscalRefundOutcome.Unknown u => new RefundNotice.Unknown(u.Message, task.Id),
        FiscalRefundOutcome.Taken => new RefundNotice.Failed(MessageTaken),
        _ => new RefundNotice.Failed(MessageNoDevice),
    };
}
