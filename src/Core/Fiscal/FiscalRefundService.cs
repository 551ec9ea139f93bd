/*
 * Runs server-issued refund tasks against the fiscal registrar (FR) and keeps a local list of the
 * open ones. The path is: RefreshAsync fills the task list, then RefundAsync claims one task and
 * checks its body with RefundBody. TaskLockedAsync then runs under the FiscalGate, reconciling any
 * earlier attempt, opening the shift and sending the receipt. After the gate is left,
 * AfterAttemptAsync closes the task or hands it back to the server. The FiscalJournal is the
 * shared state: an attempt is written as SENDING before it goes to the FR, UNKNOWN after silence,
 * and REJECTED or DONE once known. The cached _tasks list is swapped whole under a lock.
 */
using System.Text.Json.Nodes;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Возвраты по чекам продажи (<c>operation_type = REVERT_INCOME</c>). Задания приходят с сервера, и
/// каждое берёт только одна касса ресторана. Касса записывает попытку в журнал <i>до</i> обращения к ФР,
/// а после молчания ФР сверяет, пробит ли чек, прежде чем пробивать его снова.
/// </summary>
public sealed class FiscalRefundService
{
    /// <summary>Код отказа, когда тело задания не сходится с самим заданием.</summary>
    public const string RcBadTask = "BAD_TASK";

    /// <summary>Записка на исходном чеке, по которому оформлен возврат.</summary>
    public const string NoteRefunded = "По чеку оформлен возврат";

    /// <summary>Задание не удалось взять или прочитать с сервера.</summary>
    public const string MessageNoServer =
        "Нет связи с сервером. Возврат оформляется на связи — повторите позже.";

    /// <summary>Касса не разобралась в теле задания.</summary>
    public const string MessageBadTask =
        "Касса не смогла разобрать задание на возврат. Обновите кассу; если не помогло — обратитесь в поддержку.";

    /// <summary>
    /// Shown through Unknown() whenever a refund may or may not have been printed, so the cashier
    /// is told to re-check rather than resend blindly.
    /// </summary>
    public const string MessageUnknown =
        "ФР не отвечает, и неизвестно, пробит ли чек возврата. Проверьте, что ФР включён и на связи, " +
        "и нажмите «Проверить ещё раз». Деньги гостю пока не отдавайте.";

    /// <summary>Результат внесения перед возвратом неизвестен.</summary>
    public const string MessageTopUpUnknown =
        "Неизвестно, прошло ли внесение на ФР. Проверьте его в Настройках → «Фискальный регистратор» и " +
        "повторите возврат.";

    /// <summary>Префикс ключа заказа у записей возврата в журнале.</summary>
    private const string OrderKeyPrefix = "refund-";

    /// <summary>
    /// Category tag passed to every AppLog call in this class.
    /// </summary>
    private const string Log = "fiscal";

    private readonly FiscalJournal _journal;
    private readonly FiscalRegistrar _registrar;
    private readonly FiscalGate _gate;
    private readonly FiscalSettler _settler;
    private readonly FiscalShiftService _shifts;
    /// <summary>
    /// Null when no FiscalApi was supplied; RefreshAsync and RenewLeasesAsync then do nothing, and
    /// RefundAsync fails with MessageNoServer before touching the FR.
    /// </summary>
    private readonly IFiscalTaskGateway _server;
    /// <summary>
    /// Called only after a Done outcome, to push the new documents to the server; its failures are
    /// logged and ignored.
    /// </summary>
    private readonly Func<Task> _flushDocuments;
    /// <summary>
    /// Clock in Unix milliseconds, stamped into every journal UpdatedAt and CreatedAt written here.
    /// </summary>
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Public entry point: wraps the API in an ApiFiscalTaskGateway (null API gives no gateway) and
    /// binds the flush step to reporter.FlushAsync.
    /// </summary>
    public FiscalRefundService(
        FiscalJournal journal,
        FiscalRegistrar registrar,
        FiscalGate gate,
        FiscalSettler settler,
        FiscalShiftService shifts,
        FiscalApi? api,
        FiscalDocumentReporter reporter)
        : this(journal, registrar, gate, settler, shifts,
               api is null ? null : new ApiFiscalTaskGateway(api), async () => await reporter.FlushAsync().ConfigureAwait(false))
    {
    }

    /// <summary>
    /// Takes the gateway and flush step directly; nowMs may be omitted, in which case the system
    /// UTC clock is used.
    /// </summary>
    internal FiscalRefundService(
        FiscalJournal journal,
        FiscalRegistrar registrar,
        FiscalGate gate,
        FiscalSettler settler,
        FiscalShiftService shifts,
        IFiscalTaskGateway? server,
        Func<Task> flushDocuments,
        Func<long>? nowMs = null)
    {
        _journal = journal;
        _registrar = registrar;
        _gate = gate;
        _settler = settler;
        _shifts = shifts;
        _server = server;
        _flushDocuments = flushDocuments;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Guards only the _tasks reference; the list is always replaced whole and never mutated, so a
    /// reader can keep the reference it got.
    /// </summary>
    private readonly System.Threading.Lock _tasksGate = new();
    private IReadOnlyList<FiscalTaskDto> _tasks = [];

    /// <summary>
    /// Raised by SetTasks after the lock is released, and not raised when an empty list replaces an
    /// empty list.
    /// </summary>
    public event EventHandler? TasksChanged;

    /// <summary>Открытые возвраты ресторана, ещё не пробитые этой кассой.</summary>
    public IReadOnlyList<FiscalTaskDto> Tasks
    {
        get
        {
            using (_tasksGate.EnterScope())
                return _tasks;
        }
    }

    /// <summary>
    /// Перечитывает открытые задания на возврат с сервера. Без ФР список пуст; false — сервер не ответил.
    /// </summary>
    public async Task<bool> RefreshAsync()
    {
        // Without a driver there is nothing to refund on, so the list is cleared and true is
        // returned, since this is not a server failure.
        if (_registrar.Driver() is null)
        {
            SetTasks([]);
            return true;
        }
        // Without a gateway the current list is kept as is.
        if (_server is null)
            return true;

        IReadOnlyList<FiscalTaskDto> tasks;
        try
        {
            tasks = await _server.ListAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On a server error the cached list stays untouched and the caller gets false.
            AppLog.Debug(Log, $"задания ФР не прочитаны: {ex.Message}");
            return false;
        }
        // Задание, чек которого уже пробит этой кассой, в списке не показывается.
        SetTasks(tasks.Where(t => t.Kind == "REFUND" && !Printed(t)).ToList());
        return true;
    }

    public void Reset() => SetTasks([]);

    /// <summary>
    /// Продлевает на сервере взятые задания, по которым в журнале есть незавершённые возвраты.
    /// </summary>
    public async Task RenewLeasesAsync()
    {
        if (_server is null)
            return;
        // ExternalIds of refund attempts the journal still considers unsettled.
        var held = PendingIds();
        if (held.Count == 0)
            return;
        // Maps journal ExternalIds to server task Ids through the cached list, so a pending
        // attempt whose task is no longer listed is not renewed.
        var ids = Tasks.Where(t => held.Contains(t.ExternalId)).Select(t => t.Id).ToList();
        if (ids.Count == 0)
            return;
        try
        {
            await _server.RenewAsync(ids).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed renewal is only logged; nothing retries it here.
            AppLog.Debug(Log, $"срок заданий ФР не продлён: {ex.Message}");
        }
    }

    /// <summary>ExternalId незавершённых возвратов в журнале.</summary>
    public IReadOnlySet<string> PendingIds() =>
        _journal.Unsettled().Where(i => i.Kind == "REFUND").Select(i => i.ExternalId).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Оформляет возврат: берёт задание на сервере, проверяет тело чека, пробивает его на ФР и
    /// возвращает или закрывает задание по результату.
    /// </summary>
    public async Task<FiscalRefundOutcome> RefundAsync(string taskId, FiscalShiftContext ctx)
    {
        // Taken once and passed into the locked section, so the whole attempt talks to the same
        // driver.
        var driver = _registrar.Driver();
        if (driver is null)
            return new FiscalRefundOutcome.NoDevice();
        if (_server is null)
            return new FiscalRefundOutcome.Failed(MessageNoServer);

        FiscalTaskDto? task;
        try
        {
            // A null claim result is reported as Taken, after the list is reloaded so that task
            // drops out or updates.
            task = await _server.ClaimAsync(taskId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn(Log, $"задание на возврат {taskId} не взято: {ex.Message}");
            return new FiscalRefundOutcome.Failed(MessageNoServer);
        }
        if (task is null)
        {
            await RefreshAsync().ConfigureAwait(false);
            return new FiscalRefundOutcome.Taken();
        }

        // The drawer flag is true only when a profile exists and says the drawer is wired to the
        // FR.
        var body = RefundBody(task, _registrar.Current.Profile?.DrawerOnFr == true);
        if (body is null)
        {
            AppLog.Error(Log, $"задание {task.Kind} {task.Id} не сходится с собой — чек возврата не пробиваем");
            // A malformed body is released with burn false, unlike FR rejections, which are
            // released with burn true.
            await ReleaseAsync(task, MessageBadTask, RcBadTask, burn: false).ConfigureAwait(false);
            return new FiscalRefundOutcome.Failed(MessageBadTask, RcBadTask);
        }
        // Only the FR work runs inside the gate; AfterAttemptAsync runs after it, so server calls
        // and the document flush do not hold the gate.
        var attempt = await _gate.ExclusiveAsync(() => TaskLockedAsync(driver, task, body, ctx)).ConfigureAwait(false);
        await AfterAttemptAsync(task, attempt).ConfigureAwait(false);
        return attempt.Outcome;
    }

    /// <summary>
    /// Возврат с внесением: сначала на ФР вносится недостающая сумма, и только после подтверждённого
    /// внесения пробивается чек возврата.
    /// </summary>
    public async Task<FiscalRefundOutcome> AddCashAndRefundAsync(string taskId, long shortfall, FiscalShiftContext ctx)
    {
        // A zero or negative shortfall skips the top-up and goes straight to the refund.
        if (shortfall <= 0)
            return await RefundAsync(taskId, ctx).ConfigureAwait(false);

        // May be null when the task is not in the cached list; TopUpNote then falls back to the
        // generic note.
        var task = Tasks.FirstOrDefault(t => t.Id == taskId);
        switch (await _shifts.AddCashAsync(shortfall, ctx, TopUpNote(task)).ConfigureAwait(false))
        {
            // The refund is claimed and sent only after the top-up is reported done or not needed.
            case FiscalCashOutcome.Done or FiscalCashOutcome.NotNeeded:
                return await RefundAsync(taskId, ctx).ConfigureAwait(false);
            case FiscalCashOutcome.Failed failed:
                return new FiscalRefundOutcome.Failed(failed.Message, failed.Rc);
            default:
                // Результат внесения неизвестен: чек возврата не пробиваем.
                return new FiscalRefundOutcome.Failed(MessageTopUpUnknown);
        }
    }

    private async Task<Attempt> TaskLockedAsync(FiscatDriver driver, FiscalTaskDto task, JsonObject body, FiscalShiftContext ctx)
    {
        FiscatFailure? openFailure = null;
        // The journal is keyed by ExternalId, so a non-refund entry under the same key means the
        // task collides with another document and is refused as BAD_TASK.
        var existing = _journal.Get(task.ExternalId);
        if (existing is not null && existing.Kind != "REFUND")
            return new Attempt(new FiscalRefundOutcome.Failed(MessageBadTask, RcBadTask));
        // An already printed refund is reported as done again from the journal, without calling
        // the FR.
        if (existing?.State == "DONE")
            return new Attempt(new FiscalRefundOutcome.Done(existing.FdNumber, Retried: true));

        // Прежняя попытка могла дойти до ФР: её судьбу сначала сверяем.
        bool sentBefore = existing?.State is "SENDING" or "UNKNOWN";
        // Reuses the earlier journal entry when there is one, so its state and shift carry over,
        // but always stores the freshly checked body as the request.
        var candidate = (existing ?? IntentOf(task, ctx)) with { RequestJson = FiscatJson.Text(body) };
        // Done ends here and Silent means the FR could not be asked; any other settle result falls
        // through to a fresh send.
        switch (await _settler.SettleAsync(driver, candidate).ConfigureAwait(false))
        {
            case FiscalSettled.Done done:
                return new Attempt(new FiscalRefundOutcome.Done(done.Intent.FdNumber, Retried: true));
            case FiscalSettled.Silent silent:
                // Silence is UNKNOWN only if a prior send may have reached the FR; with no prior
                // send, nothing can have been printed, so it is a plain failure.
                return sentBefore ? Unknown(candidate, silent.Problem) : Failed(driver, silent.Problem);
        }

        // A null status means the FR did not answer; its recorded problem is used, or a synthetic
        // unreachable failure when none is stored.
        var status = await _registrar.RefreshIfStaleAsync(0).ConfigureAwait(false);
        if (status is null)
        {
            var silence = _registrar.Current.Problem ?? Silent();
            return sentBefore ? Unknown(candidate, silence) : Failed(driver, silence);
        }
        // The shift is opened inside the same gate section, so no other FR operation can run
        // between the opening and the receipt.
        if (!status.ShiftOpen)
        {
            // Смена закрыта — открываем её перед чеком возврата.
            openFailure = await _shifts.OpenLockedAsync(driver, ctx).ConfigureAwait(false);
        }
        if (openFailure is not null)
        {
            // A prior SENDING or UNKNOWN entry that the settle step did not confirm is closed out
            // as REJECTED with the open error, instead of being left in flight.
            if (sentBefore)
                _journal.Record(candidate with { State = "REJECTED", Rc = openFailure.Code, UpdatedAt = _nowMs() });
            return Failed(driver, openFailure);
        }

        // Rc is cleared for the new attempt, and the shift from the context wins over the one
        // stored in the earlier entry.
        var intent = candidate with { State = "SENDING", Rc = null, ShiftId = ctx.ShiftId ?? candidate.ShiftId, UpdatedAt = _nowMs() };
        // Попытка записывается в журнал до отправки на ФР.
        try
        {
            // If this write throws, the receipt is never sent, which keeps the journal ahead of
            // the FR.
            _journal.Put(intent);
        }
        catch (FiscalJournalException ex)
        {
            AppLog.Error(Log, $"чек возврата {intent.ExternalId} не записан в журнал — на ФР не отправлен: {ex.Message}");
            // The earlier in-flight entry, already checked by the settle step above, is marked
            // REJECTED with FD_NOT_FOUND so it stops looking in flight.
            if (sentBefore)
                _journal.Record(candidate with { State = "REJECTED", Rc = "FD_NOT_FOUND", UpdatedAt = _nowMs() });
            return new Attempt(new FiscalRefundOutcome.Failed(
                "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. " +
                "Проверьте, что на диске компьютера есть свободное место, и повторите.",
                "JOURNAL_NOT_WRITTEN"));
        }
        // retry true allows exactly one resend after a silent FR.
        return await SendAsync(driver, task, intent, body, retry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Отправляет тело чека возврата на ФР и разбирает ответ.
    /// </summary>
    private async Task<Attempt> SendAsync(FiscatDriver driver, FiscalTaskDto task, FiscalIntent intent, JsonObject body, bool retry)
    {
        // The driver gets its own clone because the same body is sent again on the single resend.
        var result = await driver.ReceiptAsync((JsonObject)body.DeepClone()).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // _settler.Done builds the finished intent from the FR reply; its FdNumber is what the
            // caller sees.
            var done = _settler.Done(intent, result.Data);
            AppLog.Info(Log, $"ФР: чек возврата {done.ExternalId} пробит (ФД {done.FdNumber})");
            return new Attempt(new FiscalRefundOutcome.Done(done.FdNumber, Retried: false));
        }

        switch (result.Failure)
        {
            case FiscatRejected rejected:
                return await RejectedAsync(driver, task, intent, rejected).ConfigureAwait(false);
            // The request surely did not reach the FR, so the attempt is closed as REJECTED and
            // reported as a plain failure, without any reconciliation.
            case FiscatNoAnswer silence when !silence.RequestMayHaveReached:
                _journal.Record(intent with { State = "REJECTED", Rc = silence.Code, UpdatedAt = _nowMs() });
                return Failed(driver, silence);
            case FiscatNoAnswer silence:
                // Запрос мог дойти до ФР: помечаем попытку неизвестной и сверяем.
                var unknown = intent with { State = "UNKNOWN", Rc = silence.Code, UpdatedAt = _nowMs() };
                _journal.Record(unknown);
                return await AfterSilenceAsync(driver, task, unknown, body, silence, retry).ConfigureAwait(false);
            default:
                throw new InvalidOperationException("Неуспех ФР без причины."); // недостижимо — успех вышел выше
        }
    }

    /// <summary>
    /// Every path that ends in a rejection returns Burn true, which is passed on to the server when
    /// the task is released.
    /// </summary>
    private async Task<Attempt> RejectedAsync(FiscatDriver driver, FiscalTaskDto task, FiscalIntent intent, FiscatRejected rejected)
    {
        // Чек с этим ключом уже есть на ФР — сверяем, не наш ли он.
        if (rejected.Rc == "DUPLICATED_EXTERNAL_ID"
            && await _settler.SettleAsync(driver, intent).ConfigureAwait(false) is FiscalSettled.Done match)
            return new Attempt(new FiscalRefundOutcome.Done(match.Intent.FdNumber, Retried: true));

        // Reached for any rejection, including a duplicate key whose FR receipt did not settle as
        // this refund.
        _journal.Record(intent with { State = "REJECTED", Rc = rejected.Rc, UpdatedAt = _nowMs() });
        AppLog.Warn(Log, $"ФР отклонил чек возврата {intent.ExternalId}: {rejected.Rc}");

        if (rejected.Rc == "CASH_NOT_ENOUGH")
        {
            // Узнаём, сколько наличных учтено на ФР, чтобы предложить внесение недостающего.
            var cash = await driver.CashReportAsync().ConfigureAwait(false);
            // A failed cash report leaves both the FR total and the shortfall null.
            var onFr = cash.IsSuccess ? cash.Data.TotalCash : (long?)null;
            // Example: a task of 150000 with 100000 on the FR gives a shortfall of 50000; with
            // 150000 or more on the FR, the shortfall stays null.
            var shortfall = onFr is { } total && task.Amount > total ? task.Amount - total : (long?)null;
            return new Attempt(new FiscalRefundOutcome.NotEnoughCash(onFr, task.Amount, shortfall), Burn: true);
        }
        if (rejected.Rc == "SHIFT_MUST_BE_OPENED")
            _registrar.NoteShift(false);
        return new Attempt(new FiscalRefundOutcome.Failed(FiscalTexts.Problem(rejected, driver.Address), rejected.Rc), Burn: true);
    }

    /// <summary>Сумма в копейках в виде «рубли,копейки».</summary>
    internal static string Plain(long minor)
    {
        var abs = Math.Abs(minor);
        // Example: -12345 gives "-123,45" and 5 gives "0,05"; the remainder is padded to two
        // digits.
        return $"{(minor < 0 ? "-" : "")}{abs / 100},{abs % 100:00}";
    }

    internal static string NotEnoughText(FiscalRefundOutcome.NotEnoughCash outcome)
    {
        // Names both sums when the FR total is known, otherwise only the refund sum.
        return outcome.OnFr is { } onFr
            ? $"На ФР не хватает наличных для возврата: учтено {Plain(onFr)}, нужно {Plain(outcome.Needed)}"
            : $"На ФР учтено меньше наличных, чем сумма возврата {Plain(outcome.Needed)}";
    }

    /// <summary>Основание внесения: по заказу, когда сервер его знает, иначе по чеку, с которого возврат.</summary>
    internal static string TopUpNote(FiscalTaskDto? task) =>
        task?.Order?.Number is { } number
            ? $"Для возврата по заказу № {number}"
            : task?.Receipt.FdNumber is { } fd ? $"Для возврата чека № {fd}" : "Для возврата";

    /// <summary>
    /// Проверенная копия тела задания для ФР; импульс ящика добавляется, только когда ящик на ФР и
    /// возврат наличными. null — тело не сходится с заданием, и пробивать его нельзя.
    /// </summary>
    internal static JsonObject? RefundBody(FiscalTaskDto task, bool drawerOnFr)
    {
        // Returns null if any single check fails: the body is missing, the kind or operation type
        // is wrong, the amount is not positive, the externalId or receiptSum disagree with the
        // task, or the products list is empty.
        var body = task.Body;
        if (body is null || task.Kind != "REFUND" || task.Amount <= 0
            || FiscatJson.StrictString(body, "formCode") != FiscatMethod.Receipt.FormCode
            || FiscatJson.StrictString(body, "operationType") != "REVERT_INCOME"
            || FiscatJson.StrictString(body, "externalId") != task.ExternalId
            || FiscatJson.StrictWhole(body, "receiptSum") != task.Amount
            || body["products"] is not JsonArray { Count: > 0 })
            return null;
        // A missing receiptCash counts as zero, so no drawer pulse is added.
        var cash = FiscatJson.StrictWhole(body, "receiptCash").GetValueOrDefault();
        var copy = (JsonObject)body.DeepClone();
        // Any openDrawer sent by the server is always dropped; only this till's own pulse can be
        // added, and the clone leaves task.Body unchanged.
        copy.Remove("openDrawer");
        if (drawerOnFr && cash > 0)
            copy["openDrawer"] = FiscalReceiptBuilder.DrawerPulse();
        return copy;
    }

    /// <summary>После молчания ФР: сверка, и при необходимости — одна повторная отправка.</summary>
    private async Task<Attempt> AfterSilenceAsync(
        FiscatDriver driver, FiscalTaskDto task, FiscalIntent intent, JsonObject body,
        FiscatNoAnswer silence, bool retry)
    {
        // Done counts as this attempt's own send, so Retried is false, unlike a match found before
        // sending.
        switch (await _settler.SettleAsync(driver, intent).ConfigureAwait(false))
        {
            case FiscalSettled.Done done:
                return new Attempt(new FiscalRefundOutcome.Done(done.Intent.FdNumber, Retried: false));
            case FiscalSettled.Silent:
                return Unknown(intent, silence);
        }

        // Повтор после молчания — только один раз.
        if (!retry)
            return Unknown(intent, silence);

        var resend = intent with { State = "SENDING", UpdatedAt = _nowMs() };
        try
        {
            _journal.Put(resend);
        }
        catch (FiscalJournalException)
        {
            // If the journal cannot record the resend, nothing is sent and the attempt stays
            // UNKNOWN.
            return Unknown(intent, silence);
        }
        return await SendAsync(driver, task, resend, body, retry: false).ConfigureAwait(false);
    }

    /// <summary>
    /// После попытки: пробитый чек закрывает задание и отправляет документы на сервер, отказ возвращает
    /// задание на сервер с причиной.
    /// </summary>
    private async Task AfterAttemptAsync(FiscalTaskDto task, Attempt attempt)
    {
        // Unknown matches no case, so the task is neither released nor removed; it stays claimed
        // while RenewLeasesAsync renews it.
        switch (attempt.Outcome)
        {
            case FiscalRefundOutcome.Done:
                // Runs before the flush, so the sale receipt is marked even if the upload fails.
                ForgetOriginal(task);
                try
                {
                    await _flushDocuments().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Debug(Log, $"чек возврата не отправлен на сервер: {ex.Message}");
                }
                // Drops the finished task locally at once, without waiting for a server reload.
                SetTasks(Tasks.Where(t => t.Id != task.Id).ToList());
                return;
            case FiscalRefundOutcome.NotEnoughCash notEnough:
                await ReleaseAsync(task, NotEnoughText(notEnough), "CASH_NOT_ENOUGH", attempt.Burn).ConfigureAwait(false);
                return;
            case FiscalRefundOutcome.Failed failed:
                await ReleaseAsync(task, failed.Message, failed.Rc, attempt.Burn).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>Возвращает задание на сервер с причиной и перечитывает список.</summary>
    private async Task ReleaseAsync(FiscalTaskDto task, string problem, string? rc, bool burn)
    {
        // Without a gateway the task is not handed back, but the list is still reloaded.
        if (_server is not null)
        {
            try
            {
                await _server.ReleaseAsync(task.Id, problem, rc, burn).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Debug(Log, $"задание {task.Id} не возвращено в очередь: {ex.Message}");
            }
        }
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Помечает исходный чек продажи, по которому оформлен возврат, если оплата по нему ещё не записана.
    /// </summary>
    private void ForgetOriginal(FiscalTaskDto task)
    {
        // Only a completed sale receipt whose payment is not yet recorded and that is not already
        // an orphan gets marked with NoteRefunded; otherwise the journal is left unchanged.
        var parentKey = task.Receipt.ExternalId;
        FiscalIntent? parent;
        if (parentKey is null || (parent = _journal.Get(parentKey)) is null)
            return;
        if (parent.Kind != "RECEIPT" || parent.State != "DONE" || parent.PaymentRecorded || parent.Orphan)
            return;
        _journal.MarkOrphan(parentKey, NoteRefunded, _nowMs());
    }

    /// <summary>
    /// Used by RefreshAsync to hide tasks this till has already printed.
    /// </summary>
    private bool Printed(FiscalTaskDto task)
    {
        var intent = _journal.Get(task.ExternalId);
        return intent is not null && intent.Kind == "REFUND" && intent.State == "DONE";
    }

    /// <summary>
    /// Example: task Id "42" gives OrderKey "refund-42"; a blank order Id becomes null, and
    /// RequestJson "{}" is overwritten with the real body in TaskLockedAsync.
    /// </summary>
    private FiscalIntent IntentOf(FiscalTaskDto task, FiscalShiftContext ctx)
    {
        var now = _nowMs();
        return new FiscalIntent
        {
            ExternalId = task.ExternalId,
            Kind = "REFUND",
            OrderKey = OrderKeyPrefix + task.Id,
            OrderId = string.IsNullOrWhiteSpace(task.Order?.Id) ? null : task.Order!.Id,
            RequestJson = "{}",
            Fingerprint = task.Id,
            State = "SENDING",
            ReceiptSum = task.Amount,
            Amount = task.Amount,
            ShiftId = ctx.ShiftId,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// Writes the UNKNOWN state itself, so callers need not record it first.
    /// </summary>
    private Attempt Unknown(FiscalIntent intent, FiscatFailure problem)
    {
        _journal.Record(intent with { State = "UNKNOWN", Rc = problem.Code, UpdatedAt = _nowMs() });
        AppLog.Warn(Log, $"ФР: судьба чека возврата {intent.ExternalId} неизвестна ({problem.Code})");
        return new Attempt(new FiscalRefundOutcome.Unknown(MessageUnknown));
    }

    /// <summary>
    /// Writes nothing to the journal; callers record REJECTED themselves where needed.
    /// </summary>
    private static Attempt Failed(FiscatDriver driver, FiscatFailure problem) =>
        new(new FiscalRefundOutcome.Failed(FiscalShiftService.MessageOf(problem, driver), problem.Code));

    /// <summary>
    /// Used when the status read failed and the registrar had no recorded problem to report.
    /// </summary>
    private static FiscatNoAnswer Silent() =>
        new(FiscatNoAnswerKind.Unreachable, "status", false);

    private void SetTasks(IReadOnlyList<FiscalTaskDto> tasks)
    {
        // The empty check and the swap happen under one lock, and the event is raised only after
        // the lock is released.
        using (_tasksGate.EnterScope())
        {
            if (_tasks.Count == 0 && tasks.Count == 0)
                return; // оба списка пусты — оповещать не о чем
            _tasks = tasks;
        }
        TasksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Burn tells the server release whether the FR actually refused the receipt; it defaults to
    /// false.
    /// </summary>
    private sealed record Attempt(FiscalRefundOutcome Outcome, bool Burn = false);
}
