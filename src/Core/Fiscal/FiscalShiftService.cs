/*
 * Runs the device's shift and cash lifecycle: opening and closing shifts, depositing and removing
 * cash, and reading X and cash reports. Each public operation runs inside _gate.ExclusiveAsync, so
 * only one runs at a time; the internal *Locked methods expect the caller to already hold the
 * gate. Every shift or cash command is written to _journal as a SENDING intent before it is sent,
 * and is then recorded as DONE, REJECTED or UNKNOWN. When an answer is lost but the request may
 * have reached the device, shift commands are reconciled through _settler and a fresh status read,
 * and cash commands through the cash report's operation count. The static helpers read a journal
 * list to work out which removals and change deposits are still outstanding.
 */
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Жизненный цикл смены ФР и наличных: открытие, закрытие с Z-отчётом, внесение и <b>списание</b>
/// наличных.
/// </summary>
public sealed class FiscalShiftService
{
    /// <summary>
    /// Result codes written to the journal. RcUnsettled is returned by CloseAsync when unanswered
    /// entries block the close. RcNotSent marks cash commands that were never sent because the cash
    /// report could not be read first. RcRetried marks a removal that has been resent, so
    /// RemovalNotDone no longer offers it.
    /// </summary>
    public const string RcUnsettled = "UNSETTLED";
    public const string RcNotSent = "NOT_SENT";
    public const string RcRetried = "RETRIED";

    /// <summary>
    /// Equals 86,400,000 ms (24 h). RemovalsDue uses it as the look-back window only when neither
    /// the shift start nor a journaled OPEN_SHIFT is known.
    /// </summary>
    public const long RemovalMaxAgeMs = 24 * 60 * 60 * 1000L;

    /// <summary>Через этот срок операция в состоянии <c>SENDING</c> считается неподтверждённой.</summary>
    public const long CashStaleMs = 2 * 60 * 1000L;

    /// <summary>
    /// The note on change deposits. CashDue recognises a change deposit only by this exact note, so
    /// a manual deposit that carries the same note is counted as one.
    /// </summary>
    public const string NoteChange = "Размен";

    /// <summary>
    /// Stored as the journal note when the close answer was lost but a fresh status shows the shift
    /// closed, so the report is not in the journal.
    /// </summary>
    public const string NoteZOnPaper = "Ответ ФР на закрытие смены потерян: Z-отчёт остался только на ленте";

    public const string MessageUnsettled =
        "ФР не ответил, пробиты ли чеки, на которые он раньше не дал ответа. Проверьте связь с ФР и повторите.";

    /// <summary>
    /// Used when a recheck finds that the cash report does not contain the operation.
    /// </summary>
    public const string MessageCashNotApplied = "По отчёту ФР операция не прошла.";

    /// <summary>
    /// Shown instead of the generic text when the device rejects a cash command with
    /// BALANCE_IS_NEGATIVE.
    /// </summary>
    public const string MessageBalance = "На ФР учтено меньше наличных, чем изымается.";
    /// <summary>
    /// Returned by RecheckCashAsync when the stored request has no opsBefore baseline to compare
    /// against.
    /// </summary>
    public const string MessageNoBefore = "Свериться не с чем: отчёт до операции не был прочитан. Сверьте отчёт по наличным на ФР.";

    /// <summary>Число операций в отчёте по наличным до команды. Нужно для сверки с отчётом после
    /// ответа, который пропал.</summary>
    private const string OpsBefore = "opsBefore";

    /// <summary>
    /// Longer cash notes are cut to their first 300 characters before they are journaled.
    /// </summary>
    private const int NoteMaxChars = 300;

    private readonly FiscalJournal _journal;
    private readonly FiscalRegistrar _registrar;
    private readonly FiscalGate _gate;
    private readonly FiscalSettler _settler;
    /// <summary>
    /// Supplies every CreatedAt/UpdatedAt and the "now" used for staleness checks. It defaults to
    /// UTC Unix milliseconds.
    /// </summary>
    private readonly Func<long> _nowMs;
    /// <summary>
    /// Supplies each journal entry's ExternalId, which is also the id sent with shift commands. It
    /// defaults to a new Guid string.
    /// </summary>
    private readonly Func<string> _newId;

    /// <summary>
    /// Volatile because OpenProblem can be read outside the gate. It is written only through
    /// SetOpenProblem.
    /// </summary>
    private volatile string? _openProblem;

    public FiscalShiftService(
        FiscalJournal journal, FiscalRegistrar registrar, FiscalGate gate,
        FiscalSettler settler, Func<long>? nowMs = null, Func<string>? newId = null)
    {
        (_journal, _registrar, _gate, _settler) = (journal, registrar, gate, settler);
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Текст последней неудачи открытия смены. <see langword="null"/> — смена открыта или
    /// проблемы нет.
    /// </summary>
    public string? OpenProblem => _openProblem;

    /// <summary>Поднимается, когда <see cref="OpenProblem"/> меняется.</summary>
    public event EventHandler? OpenProblemChanged;

    /// <param name="ifOpen">Что делать, если ФР уже в смене:
    /// <see cref="FiscalIfOpen.Ask"/> возвращает исход «смена уже открыта», <see cref="FiscalIfOpen.Keep"/>
    /// оставляет открытую смену, иначе смена закрывается и открывается заново.</param>
    public Task<FiscalShiftOutcome> OpenForShiftAsync(FiscalShiftContext ctx, FiscalIfOpen ifOpen = FiscalIfOpen.Ask) =>
        _gate.ExclusiveAsync<FiscalShiftOutcome>(async () =>
        {
            var driver = _registrar.Driver();
            if (driver is null) return new FiscalShiftOutcome.NoDevice();

            // Asks the registrar for status with a zero allowed age. A null result means no status
            // could be read.
            var status = await _registrar.RefreshIfStaleAsync(maxAgeMs: 0).ConfigureAwait(false);
            if (status is null)
            {
                // Falls back to a synthesized unreachable failure when the registrar holds no
                // problem of its own.
                var failed = Failed(_registrar.Current.Problem ?? Silent(), driver);
                SetOpenProblem(failed.Message);
                return failed;
            }

            if (status.ShiftOpen)
            {
                switch (ifOpen)
                {
                    case FiscalIfOpen.Ask:
                        // Ask: the shift is left untouched and the device's opening time is passed
                        // back so the caller can decide.
                        return new FiscalShiftOutcome.AlreadyOpen(status.ShiftOpenedAtEpochSec);
                    case FiscalIfOpen.Keep:
                        // Keep: the existing shift is reused and no change deposit is made.
                        SetOpenProblem(null);
                        return new FiscalShiftOutcome.Opened(false, new FiscalCashOutcome.NotNeeded());
                    default:
                        // Any other choice force-closes the shift and then falls through to a
                        // fresh open. A failed close returns without trying to open and leaves
                        // OpenProblem as it was.
                        if (await CloseStepAsync(driver, ctx, force: true).ConfigureAwait(false) is CloseStep.Failed f)
                            return Failed(f.Outcome, driver);
                        break;
                }
            }

            switch (await OpenStepAsync(driver, ctx).ConfigureAwait(false))
            {
                case OpenStep.Opened o:
                    return new FiscalShiftOutcome.Opened(o.ByUs, o.Cash);
                case OpenStep.Failed f:
                    var failed = Failed(f.Outcome, driver);
                    SetOpenProblem(failed.Message);
                    return failed;
                default:
                    // OpenStepAsync only produces Opened or Failed, so this branch is reached only
                    // if a new step type is added.
                    throw new InvalidOperationException($"Неизвестный исход открытия смены ФР.");
            }
        });

    /// <summary>Закрыть смену. Пока на ФР есть операции без ответа, смена без
    /// <paramref name="force"/> не закрывается.</summary>
    public Task<FiscalShiftOutcome> CloseAsync(FiscalShiftContext ctx, bool force = false) =>
        _gate.ExclusiveAsync<FiscalShiftOutcome>(async () =>
        {
            var driver = _registrar.Driver();
            if (driver is null) return new FiscalShiftOutcome.NoDevice();

            // Without force, CloseStepAsync may return Unsettled, which the default branch below
            // turns into the RcUnsettled failure.
            switch (await CloseStepAsync(driver, ctx, force).ConfigureAwait(false))
            {
                case CloseStep.Closed c:
                    // Report is null when the device said the shift was already closed, or when
                    // the Z-report answer was lost.
                    return new FiscalShiftOutcome.Closed(c.ByUs, c.Report is null ? null : FiscalReportSummary.Of(c.Report));
                case CloseStep.Failed f:
                    return Failed(f.Outcome, driver);
                default:
                    return new FiscalShiftOutcome.Failed(MessageUnsettled, RcUnsettled, false, true);
            }
        });

    /// <summary>Внести наличные <b>на размен</b>.</summary>
    public Task<FiscalCashOutcome> AddCashDueAsync(FiscalShiftContext ctx) => _gate.ExclusiveAsync(async () =>
    {
        // Deposits the context's ExpectedCash as change. A null or non-positive amount yields
        // NotNeeded from CashLockedAsync, and nothing is journaled.
        var driver = _registrar.Driver();
        return driver is null
            ? new FiscalCashOutcome.NotNeeded()
            : await CashLockedAsync(driver, "ADD_CASH", ctx.ExpectedCash, ctx, NoteChange).ConfigureAwait(false);
    });

    /// <summary>Ручное внесение.</summary>
    public Task<FiscalCashOutcome> AddCashAsync(long amount, FiscalShiftContext ctx, string note) => _gate.ExclusiveAsync(async () =>
    {
        var driver = _registrar.Driver();
        return driver is null
            ? new FiscalCashOutcome.NotNeeded()
            : await CashLockedAsync(driver, "ADD_CASH", amount, ctx, note).ConfigureAwait(false);
    });

    /// <summary>Ручное снятие.</summary>
    public Task<FiscalCashOutcome> RemoveCashAsync(long amount, FiscalShiftContext ctx, string note) => _gate.ExclusiveAsync(async () =>
    {
        var driver = _registrar.Driver();
        return driver is null
            ? new FiscalCashOutcome.NotNeeded()
            : await CashLockedAsync(driver, "REMOVE_CASH", amount, ctx, note).ConfigureAwait(false);
    });

    /// <summary>Отправить снятие ещё раз.</summary>
    public Task<FiscalCashOutcome> RetryRemovalAsync(string externalId) => _gate.ExclusiveAsync(async () =>
    {
        var entry = _journal.Get(externalId);
        // Only a rejected removal that is still retryable and has a positive amount can be resent.
        // Anything else, including an unknown id, is NotNeeded.
        if (entry is null || !RemovalNotDone(entry) || entry.Amount is not > 0) return new FiscalCashOutcome.NotNeeded();
        long amount = entry.Amount.Value;

        var driver = _registrar.Driver();
        if (driver is null) return new FiscalCashOutcome.NotNeeded();

        // Marks the old entry RETRIED before resending, so neither RemovalNotDone nor RemovalsDue
        // offers it again. If this write fails, nothing is sent to the device.
        try { _journal.Put(entry with { Rc = RcRetried, UpdatedAt = _nowMs() }); }
        catch (FiscalJournalException)
        {
            return new FiscalCashOutcome.Failed(amount,
                "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. Проверьте, что на диске компьютера есть свободное место, и повторите.",
                "JOURNAL_NOT_WRITTEN");
        }

        // The resend is a new journal entry with a new ExternalId, tied to the old entry's shift
        // and note.
        return await CashLockedAsync(driver, "REMOVE_CASH", amount, new FiscalShiftContext(entry.ShiftId), entry.Note ?? "").ConfigureAwait(false);
    });

    /// <summary>Свериться позже, без повтора команды.</summary>
    public Task<FiscalCashOutcome> RecheckCashAsync(string externalId) => _gate.ExclusiveAsync<FiscalCashOutcome>(async () =>
    {
        var entry = _journal.Get(externalId);
        // Only cash entries that are UNKNOWN, or SENDING for more than CashStaleMs, are checked.
        // Nothing is ever resent here.
        if (entry is null || !IsCashKind(entry.Kind) || !CashUnconfirmed(entry, _nowMs()))
            return new FiscalCashOutcome.NotNeeded();

        long amount = entry.Amount ?? 0;
        var driver = _registrar.Driver();
        // With no driver the state cannot be checked, so the result stays Unknown rather than
        // NotNeeded.
        if (driver is null) return new FiscalCashOutcome.Unknown(amount, externalId);

        if (OpsBeforeOf(entry) is not { } before) return new FiscalCashOutcome.Unknown(amount, externalId, MessageNoBefore);
        // Compares the current cash report against the operation count saved when the command was
        // built. True means done, false means rejected, and null means the report could not be
        // read.
        bool? applied = await AppliedSinceAsync(driver, entry, before).ConfigureAwait(false);
        if (applied is true) return CashDone(entry);
        if (applied is false)
        {
            _journal.Record(entry with { State = "REJECTED", UpdatedAt = _nowMs() });
            // The rejection keeps the entry's existing Rc.
            return new FiscalCashOutcome.Failed(amount, MessageCashNotApplied, entry.Rc);
        }
        return new FiscalCashOutcome.Unknown(amount, externalId);
    });

    /// <summary>X-отчёт.</summary>
    public Task<FiscalReportOutcome<FiscalReportSummary>> XReportAsync() => _gate.ExclusiveAsync<FiscalReportOutcome<FiscalReportSummary>>(async () =>
    {
        var driver = _registrar.Driver();
        if (driver is null) return new FiscalReportOutcome<FiscalReportSummary>.NoDevice();
        var outcome = await driver.XReportAsync().ConfigureAwait(false);
        // A null Failure means success, and Data holds the report.
        return outcome.Failure is null
            ? new FiscalReportOutcome<FiscalReportSummary>.Ok(FiscalReportSummary.Of(outcome.Data))
            : new FiscalReportOutcome<FiscalReportSummary>.Failed(MessageOf(outcome.Failure, driver));
    });

    /// <summary>Отчёт по наличным.</summary>
    public Task<FiscalReportOutcome<FiscalCashReport>> CashReportAsync(bool print = true) => _gate.ExclusiveAsync<FiscalReportOutcome<FiscalCashReport>>(async () =>
    {
        var driver = _registrar.Driver();
        if (driver is null) return new FiscalReportOutcome<FiscalCashReport>.NoDevice();
        // The print flag goes straight to the driver. Internal baseline reads pass false.
        var outcome = await driver.CashReportAsync(print).ConfigureAwait(false);
        return outcome.Failure is null
            ? new FiscalReportOutcome<FiscalCashReport>.Ok(outcome.Data)
            : new FiscalReportOutcome<FiscalCashReport>.Failed(MessageOf(outcome.Failure, driver));
    });

    /// <summary>Открыть смену, когда шлюз уже взят вызывающим.</summary>
    internal async Task<FiscatFailure?> OpenLockedAsync(FiscatDriver driver, FiscalShiftContext ctx) =>
        await OpenStepAsync(driver, ctx).ConfigureAwait(false) is OpenStep.Failed f ? f.Outcome : null;

    /// <summary>Закрыть смену и открыть её заново, когда шлюз уже взят вызывающим.</summary>
    internal async Task<FiscatFailure?> RestartLockedAsync(FiscatDriver driver, FiscalShiftContext ctx) =>
        await CloseStepAsync(driver, ctx, force: true).ConfigureAwait(false) is CloseStep.Failed c ? c.Outcome : await OpenLockedAsync(driver, ctx).ConfigureAwait(false);

    /// <summary>Внести наличные, когда шлюз уже взят вызывающим.</summary>
    internal Task<FiscalCashOutcome> AddCashLockedAsync(FiscatDriver driver, long amount, FiscalShiftContext ctx, string note) =>
        CashLockedAsync(driver, "ADD_CASH", amount, ctx, note);

    /// <summary>
    /// Journal-write failures, including JournalFailure, get the disk-space text. All other
    /// failures get FiscalTexts' text with the device address.
    /// </summary>
    internal static string MessageOf(FiscatFailure failure, FiscatDriver driver) =>
        failure is FiscatRejected { Rc: "JOURNAL_NOT_WRITTEN" }
            ? "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. Проверьте, что на диске компьютера есть свободное место, и повторите."
            : FiscalTexts.Problem(failure, driver.Address);

    private async Task<OpenStep> OpenStepAsync(FiscatDriver driver, FiscalShiftContext ctx)
    {
        FiscalIntent entry;
        try
        {
            // The expected cash is stored as the OPEN_SHIFT entry's Amount only when it is
            // positive. CashDue later reads that amount to decide whether a change deposit is
            // still owed.
            entry = ShiftEntry("OPEN_SHIFT", ctx, ctx.ExpectedCash > 0 ? ctx.ExpectedCash : null);
        }
        catch (FiscalJournalException) { return new OpenStep.Failed(JournalFailure); }

        // The entry's ExternalId is sent with the command, which is what lets the settler and a
        // duplicate-id rejection tie a later answer back to this attempt.
        var outcome = await driver.OpenShiftAsync(ctx.Cashier, entry.ExternalId).ConfigureAwait(false);
        if (outcome.IsSuccess)
        {
            _settler.Done(entry, outcome.Data, null);
            return await OpenedAsync(driver, ctx, outcome.Data.FdNumber).ConfigureAwait(false);
        }
        if (outcome.Rejected is { } rejected)
        {
            _journal.Record(entry with { State = "REJECTED", Rc = rejected.Rc, UpdatedAt = _nowMs() });
            // The device says a shift must be closed first, meaning it is already in a shift. This
            // counts as opened, but not by us, and no change deposit is made.
            if (rejected.Rc == "SHIFT_MUST_BE_CLOSED")
            {
                _registrar.NoteShift(true);
                SetOpenProblem(null);
                return new OpenStep.Opened(false, new FiscalCashOutcome.NotNeeded());
            }
            return new OpenStep.Failed(rejected);
        }

        // A result that is neither success nor rejection is assumed to carry NoAnswer.
        var silent = outcome.NoAnswer!;
        if (!silent.RequestMayHaveReached)
        {
            // Команда до ФР не дошла: отказ и есть исход, сверять нечего.
            _journal.Record(entry with { State = "REJECTED", Rc = silent.Code, UpdatedAt = _nowMs() });
            return new OpenStep.Failed(silent);
        }

        // The request may have reached the device, so the settler looks for the document. Done is
        // treated as a normal open, Absent as a rejection, and anything else is left UNKNOWN.
        switch (await _settler.SettleAsync(driver, entry).ConfigureAwait(false))
        {
            case FiscalSettled.Done d:
                return await OpenedAsync(driver, ctx, d.Intent.FdNumber).ConfigureAwait(false);
            case FiscalSettled.Absent:
                _journal.Record(entry with { State = "REJECTED", Rc = "FD_NOT_FOUND", UpdatedAt = _nowMs() });
                return new OpenStep.Failed(silent);
            default:
                _journal.Record(entry with { State = "UNKNOWN", Rc = silent.Code, UpdatedAt = _nowMs() });
                return new OpenStep.Failed(silent);
        }
    }

    /// <summary>
    /// Runs after every confirmed open. It marks the shift open, clears the problem, deposits
    /// change, and only then re-reads status so the read reflects the deposit.
    /// </summary>
    private async Task<OpenStep> OpenedAsync(FiscatDriver driver, FiscalShiftContext ctx, long? fdNumber)
    {
        _registrar.NoteShift(true);
        SetOpenProblem(null);
        EldeVex.Core.Services.AppLog.Info("fiscal", $"ФР: смена открыта (ФД {fdNumber})");
        // A failed deposit does not fail the open. Its outcome travels back in Opened.Cash.
        var cash = await CashLockedAsync(driver, "ADD_CASH", ctx.ExpectedCash, ctx, NoteChange).ConfigureAwait(false);
        await RefreshStatusAsync().ConfigureAwait(false);
        return new OpenStep.Opened(true, cash);
    }

    private async Task<CloseStep> CloseStepAsync(FiscatDriver driver, FiscalShiftContext ctx, bool force)
    {
        // SettleAllAsync returns how many entries are still unanswered. Any left over blocks a
        // normal close, while force goes ahead anyway.
        if (await _settler.SettleAllAsync(driver).ConfigureAwait(false) > 0 && !force) return new CloseStep.Unsettled();

        // When the context has no shift id, the close is attributed to the shift of the journal's
        // OPEN_SHIFT, if the first DONE shift event in Attention() is one.
        string? shift = ctx.ShiftId ?? ShiftOfOpenFrShift();
        FiscalIntent entry;
        try { entry = ShiftEntry("CLOSE_SHIFT", ctx with { ShiftId = shift }, null); }
        catch (FiscalJournalException) { return new CloseStep.Failed(JournalFailure); }
        // Sends with retry allowed, so a lost answer can lead to at most one resend of the same
        // entry.
        return await CloseAttemptAsync(driver, ctx, entry, retry: true).ConfigureAwait(false);
    }

    /// <summary>Смена, открытая последней по журналу этого терминала.</summary>
    private string? ShiftOfOpenFrShift() =>
        _journal.Attention().FirstOrDefault(IsShiftEvent) is { Kind: "OPEN_SHIFT" } open ? open.ShiftId : null;

    private async Task<CloseStep> CloseAttemptAsync(FiscatDriver driver, FiscalShiftContext ctx, FiscalIntent entry, bool retry)
    {
        var outcome = await driver.CloseShiftAsync(ctx.Cashier, entry.ExternalId).ConfigureAwait(false);
        if (outcome.IsSuccess)
        {
            var data = outcome.Data;
            // The success answer is stored as the entry's response so that a later settle of this
            // entry can recover the report.
            var response = new JsonObject { ["rc"] = "SUCCESS", ["fdNumber"] = data.Doc.FdNumber, ["fpd"] = data.Doc.Fpd };
            // DeepClone is needed because a System.Text.Json node that already has a parent cannot
            // be attached to a second object.
            if (data.Report is not null) response["report"] = data.Report.DeepClone();
            _settler.Done(entry, data.Doc, response);
            await ClosedAsync().ConfigureAwait(false);
            EldeVex.Core.Services.AppLog.Info("fiscal", $"ФР: смена закрыта (ФД {data.Doc.FdNumber})");
            return new CloseStep.Closed(true, data.Report);
        }
        if (outcome.Rejected is { } rejected)
        {
            switch (rejected.Rc)
            {
                // The device says a shift must be opened, meaning it is already closed. This is
                // recorded as a rejection but reported as closed, not by us, with no report.
                case "SHIFT_MUST_BE_OPENED":
                    _journal.Record(entry with { State = "REJECTED", Rc = rejected.Rc, UpdatedAt = _nowMs() });
                    await ClosedAsync().ConfigureAwait(false);
                    return new CloseStep.Closed(false, null);
                // The device has already seen this ExternalId, so an earlier send reached it. The
                // case goes to reconciliation with retry off, so there is no further resend.
                case "DUPLICATED_EXTERNAL_ID":
                    return await AfterLostCloseAsync(driver, ctx, entry, rejected, retry: false).ConfigureAwait(false);
                default:
                    _journal.Record(entry with { State = "REJECTED", Rc = rejected.Rc, UpdatedAt = _nowMs() });
                    return new CloseStep.Failed(rejected);
            }
        }
        var silent = outcome.NoAnswer!;
        if (!silent.RequestMayHaveReached)
        {
            _journal.Record(entry with { State = "REJECTED", Rc = silent.Code, UpdatedAt = _nowMs() });
            return new CloseStep.Failed(silent);
        }
        // Example: first send gets no answer, settle finds nothing, status still open → resend
        // once with retry off; if that is also lost and the shift stays open → REJECTED.
        return await AfterLostCloseAsync(driver, ctx, entry, silent, retry).ConfigureAwait(false);
    }

    /// <summary>Ответ на закрытие смены потерян: сверяются журнал и состояние ФР.</summary>
    private async Task<CloseStep> AfterLostCloseAsync(FiscatDriver driver, FiscalShiftContext ctx, FiscalIntent entry, FiscatFailure outcome, bool retry)
    {
        switch (await _settler.SettleAsync(driver, entry).ConfigureAwait(false))
        {
            case FiscalSettled.Done settled:
                await ClosedAsync().ConfigureAwait(false);
                // Recovers the report from the response stored by a successful close. It is null
                // if none was stored.
                return new CloseStep.Closed(true, FiscatJson.ParseObject(settled.Intent.ResponseJson) is { } response ? FiscatJson.Obj(response, "report") : null);
        }
        var status = await _registrar.RefreshIfStaleAsync(maxAgeMs: 0).ConfigureAwait(false);
        if (status is null)
        {
            // Нельзя откатывать смену без проверки: ФР мог её закрыть.
            _journal.Record(entry with { State = "UNKNOWN", Rc = outcome.Code, UpdatedAt = _nowMs() });
            return new CloseStep.Failed(outcome);
        }
        // The device is out of shift even though the answer was lost, so the close counts as done
        // by us. Rc is cleared, and the report exists only on paper.
        if (!status.ShiftOpen)
        {
            _journal.Record(entry with
            {
                State = "DONE", SerialNumber = string.IsNullOrWhiteSpace(status.SerialNumber) ? null : status.SerialNumber,
                Note = NoteZOnPaper, Rc = null, UpdatedAt = _nowMs(),
            });
            await ClosedAsync().ConfigureAwait(false);
            EldeVex.Core.Services.AppLog.Warn("fiscal", "ФР: смена закрыта, ответ с Z-отчётом потерян");
            return new CloseStep.Closed(true, null);
        }
        // The shift is still open: the same entry is resent once. A second pass lands here with
        // retry off and records a rejection.
        if (retry) return await CloseAttemptAsync(driver, ctx, entry, retry: false).ConfigureAwait(false);
        _journal.Record(entry with { State = "REJECTED", Rc = outcome.Code, UpdatedAt = _nowMs() });
        return new CloseStep.Failed(outcome);
    }

    /// <summary>
    /// Shared tail of every path that ends in a closed shift: registrar marked closed, problem
    /// cleared, status re-read.
    /// </summary>
    private async Task ClosedAsync()
    {
        _registrar.NoteShift(false);
        SetOpenProblem(null);
        await RefreshStatusAsync().ConfigureAwait(false);
    }

    /// <summary>Перечитать состояние ФР после операции со сменой.</summary>
    private async Task RefreshStatusAsync()
    {
        // Read failures are logged and swallowed, so a completed shift operation still reports
        // success. Only OutOfMemoryException escapes.
        try { await _registrar.RefreshIfStaleAsync(maxAgeMs: 0).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            EldeVex.Core.Services.AppLog.Warn("fiscal", "ФР: состояние после операции со сменой не прочитано: " + ex.Message);
        }
    }

    private async Task<FiscalCashOutcome> CashLockedAsync(FiscatDriver driver, string kind, long? amount, FiscalShiftContext ctx, string note)
    {
        // A null or non-positive amount sends and journals nothing.
        if (amount is not > 0) return new FiscalCashOutcome.NotNeeded();
        long value = amount.Value;

        // Reads the cash report without printing. Its operation count is the baseline that
        // AppliedSinceAsync later compares against. Example: 5 operations gives a request of
        // {"amount":1000,"opsBefore":5}.
        var before = await driver.CashReportAsync(false).ConfigureAwait(false);
        int? opsBefore = before.IsSuccess ? before.Data.Operations.Count : null;
        long now = _nowMs();
        var request = new JsonObject { ["amount"] = value };
        if (opsBefore is { } b) request[OpsBefore] = b;
        var entry = new FiscalIntent
        {
            ExternalId = _newId(), Kind = kind, OrderKey = "", RequestJson = FiscatJson.Text(request),
            Fingerprint = "", State = "SENDING", Note = note.Length > NoteMaxChars ? note[..NoteMaxChars] : note,
            Amount = value, ShiftId = ctx.ShiftId, CreatedAt = now, UpdatedAt = now,
        };
        // Without a baseline, a lost answer could never be reconciled, so the command is recorded
        // as NOT_SENT and never sent.
        if (opsBefore is not { } count)
        {
            _journal.Record(entry with { State = "REJECTED", Rc = RcNotSent });
            EldeVex.Core.Services.AppLog.Warn("fiscal", $"ФР: отчёт по наличным не прочитан, операция {kind} на {value} не отправлена");
            return new FiscalCashOutcome.Failed(value, MessageOf(before.Failure ?? Silent(), driver), RcNotSent);
        }
        // The SENDING entry must be on disk before the command goes out. If the write fails,
        // nothing is sent.
        try { _journal.Put(entry); }
        catch (FiscalJournalException)
        {
            _journal.Record(entry with { State = "REJECTED", Rc = "JOURNAL_NOT_WRITTEN" });
            return new FiscalCashOutcome.Failed(value,
                "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. Проверьте, что на диске компьютера есть свободное место, и повторите.",
                "JOURNAL_NOT_WRITTEN");
        }
        return await SendCashAsync(driver, entry, count, retry: true).ConfigureAwait(false);
    }

    private async Task<FiscalCashOutcome> SendCashAsync(FiscatDriver driver, FiscalIntent entry, int before, bool retry)
    {
        long amount = entry.Amount ?? 0;
        var outcome = entry.Kind == "ADD_CASH"
            ? await driver.AddCashAsync(amount).ConfigureAwait(false)
            : await driver.RemoveCashAsync(amount).ConfigureAwait(false);
        if (outcome.IsSuccess) return CashDone(entry);
        // Only a no-answer that may have reached the device is reconciled. Every other failure is
        // a plain rejection.
        if (outcome.Failure is not FiscatNoAnswer { RequestMayHaveReached: true } silent) return CashFailed(entry, outcome.Failure!, driver);

        // Refreshes UpdatedAt, which restarts the CashStaleMs clock that CashUnconfirmed uses.
        Touch(entry);
        if (await AppliedSinceAsync(driver, entry, before).ConfigureAwait(false) is { } applied)
        {
            if (applied) return CashDone(entry);
            // The report shows no such operation, so the command is resent once with the same
            // entry and baseline. A second miss records a rejection.
            if (retry) return await SendCashAsync(driver, Touch(entry), before, retry: false).ConfigureAwait(false);
            return CashFailed(entry, silent, driver);
        }

        // The report could not be read, so the outcome stays UNKNOWN for RecheckCashAsync or
        // RemovalsDue to pick up.
        _journal.Record(entry with { State = "UNKNOWN", Rc = silent.Code, UpdatedAt = _nowMs() });
        EldeVex.Core.Services.AppLog.Warn("fiscal", $"ФР: исход операции с наличными {entry.ExternalId} неизвестен");
        return new FiscalCashOutcome.Unknown(amount, entry.ExternalId);
    }

    /// <summary>Прошла ли операция по свежему отчёту по наличным.
    /// null — отчёт не прочитан, рано судить.</summary>
    private static async Task<bool?> AppliedSinceAsync(FiscatDriver driver, FiscalIntent entry, int before)
    {
        var outcome = await driver.CashReportAsync(false).ConfigureAwait(false);
        if (!outcome.IsSuccess) return null;
        string wanted = entry.Kind == "ADD_CASH" ? "MANUAL_ADD" : "MANUAL_SUB";
        // Looks only at operations after the baseline. Negative baselines are clamped to 0. A
        // match is any MANUAL_ADD/MANUAL_SUB whose absolute amount equals the entry's. Example:
        // before=5, op[6] MANUAL_SUB −1000 matches a 1000 removal.
        return outcome.Data.Operations.Skip(Math.Max(before, 0)).Any(op =>
            op.Kind == wanted && Math.Abs(op.Amount) == entry.Amount);
    }

    /// <summary>
    /// Journals a copy with a fresh UpdatedAt and returns it, so callers continue with the updated
    /// copy.
    /// </summary>
    private FiscalIntent Touch(FiscalIntent entry)
    {
        var touched = entry with { UpdatedAt = _nowMs() };
        _journal.Record(touched);
        return touched;
    }

    private static int? OpsBeforeOf(FiscalIntent entry)
    {
        var request = FiscatJson.ParseObject(entry.RequestJson);
        // Yields the baseline only if opsBefore is a whole number in int range. Shift entries
        // ("{}") and NOT_SENT entries yield null.
        return request is not null && FiscatJson.Whole(request, OpsBefore) is { } v && v is >= int.MinValue and <= int.MaxValue ? (int)v : null;
    }

    private FiscalCashOutcome CashDone(FiscalIntent entry)
    {
        // The serial comes from the registrar's cached status, not from a new read. Blank serials
        // are stored as null.
        var status = _registrar.Current.Status;
        string? serial = status?.SerialNumber;
        _journal.Record(entry with { State = "DONE", SerialNumber = string.IsNullOrWhiteSpace(serial) ? null : serial, Rc = null, UpdatedAt = _nowMs() });
        return new FiscalCashOutcome.Done(entry.Amount ?? 0);
    }

    private FiscalCashOutcome CashFailed(FiscalIntent entry, FiscatFailure outcome, FiscatDriver driver)
    {
        string rc = outcome.Code;
        _journal.Record(entry with { State = "REJECTED", Rc = rc, UpdatedAt = _nowMs() });
        EldeVex.Core.Services.AppLog.Warn("fiscal", $"ФР: операция с наличными {entry.Kind} на {entry.Amount} не прошла ({rc})");
        // BALANCE_IS_NEGATIVE gets its own message and, through RemovalNotDone, is never offered
        // for a retry.
        string message = rc == "BALANCE_IS_NEGATIVE" ? MessageBalance : MessageOf(outcome, driver);
        return new FiscalCashOutcome.Failed(entry.Amount ?? 0, message, rc);
    }

    private FiscalIntent ShiftEntry(string kind, FiscalShiftContext ctx, long? amount)
    {
        long now = _nowMs();
        var entry = new FiscalIntent
        {
            ExternalId = _newId(), Kind = kind, OrderKey = "", RequestJson = "{}", Fingerprint = "",
            State = "SENDING", Amount = amount, ShiftId = ctx.ShiftId, CreatedAt = now, UpdatedAt = now,
        };
        // Put may throw FiscalJournalException. Both callers turn that into JournalFailure before
        // anything is sent.
        _journal.Put(entry);
        return entry;
    }

    private static FiscalShiftOutcome.Failed Failed(FiscatFailure outcome, FiscatDriver driver)
    {
        string rc = outcome.Code;
        // The third flag is set only for OUT_OF_PAPER.
        return new FiscalShiftOutcome.Failed(MessageOf(outcome, driver), rc, rc == "OUT_OF_PAPER", false);
    }

    /// <summary>
    /// A synthetic unreachable "status" failure, marked as not having reached the device. It is
    /// used when no real failure object is available.
    /// </summary>
    private static FiscatNoAnswer Silent() => new(FiscatNoAnswerKind.Unreachable, "status", false);

    private static readonly FiscatRejected JournalFailure = new("JOURNAL_NOT_WRITTEN", null);

    private void SetOpenProblem(string? value)
    {
        // Ordinal comparison, so the event fires only on a real change, including to or from null.
        // The handler runs on the calling thread.
        if (string.Equals(_openProblem, value, StringComparison.Ordinal)) return;
        _openProblem = value;
        OpenProblemChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only DONE entries count, so a rejected or unknown open/close never moves the shift boundary.
    /// </summary>
    private static bool IsShiftEvent(FiscalIntent i) =>
        i.State == "DONE" && i.Kind is "OPEN_SHIFT" or "CLOSE_SHIFT";

    public static bool IsCashKind(string kind) => kind is "ADD_CASH" or "REMOVE_CASH";

    /// <summary>
    /// Example: a SENDING entry touched at t is stale at t+120,001 ms but not at t+120,000, because
    /// the check is strictly greater than.
    /// </summary>
    public static bool CashUnconfirmed(FiscalIntent entry, long nowMs) =>
        entry.State == "UNKNOWN" || (entry.State == "SENDING" && nowMs - entry.UpdatedAt > CashStaleMs);

    /// <summary>
    /// Когда открылась смена ФР, в миллисекундах. Если известно время прибора и момент чтения
    /// статуса, время открытия пересчитывается с поправкой на ход часов прибора.
    /// </summary>
    public static long? ShiftOpenedAtMs(FiscalStatus? status, long? statusAtMs)
    {
        // Requires an open shift with a positive opening time. Otherwise there is no answer.
        if (status is not { ShiftOpen: true, ShiftOpenedAtEpochSec: > 0 and var openedSec }) return null;
        if (status.DeviceTimeEpochSec is not { } deviceSec || statusAtMs is not { } reflectedMs) return openedSec * 1000L;
        // Shifts the device's elapsed time onto the local read moment. Example: device 10,000 s,
        // opened 9,400 s, read at 10,005,000 ms → 9,405,000 ms.
        return reflectedMs - (deviceSec - openedSec) * 1000L;
    }

    /// <summary>Снятие отклонено и может быть повторено: отказ <c>BALANCE_IS_NEGATIVE</c> и уже
    /// повторённые снятия не в счёт.</summary>
    public static bool RemovalNotDone(FiscalIntent entry) =>
        entry.Kind == "REMOVE_CASH" && entry.State == "REJECTED" && entry.Rc != "BALANCE_IS_NEGATIVE" && entry.Rc != RcRetried;

    /// <summary>
    /// Снятия текущей смены, которые не подтверждены или не прошли. Без известного начала смены
    /// окно ограничено <see cref="RemovalMaxAgeMs"/>.
    /// </summary>
    public static IReadOnlyList<FiscalRemovalDue> RemovalsDue(
        IReadOnlyList<FiscalIntent> recent, long nowMs, long? shiftOpenedAtMs = null)
    {
        // The first DONE open or close in the list sets the boundary of the current shift.
        var shiftEvent = recent.FirstOrDefault(IsShiftEvent);
        // After a close, the boundary starts one millisecond later, so entries made at the close's
        // own timestamp are excluded. With no shift event, there is no lower bound.
        long shiftFrom = shiftEvent?.Kind switch { "OPEN_SHIFT" => shiftEvent.CreatedAt, "CLOSE_SHIFT" => shiftEvent.CreatedAt + 1, _ => long.MinValue };
        // A known device opening time narrows the window further. With neither it nor an
        // OPEN_SHIFT, the window is the last 24 h. Example: no shift event and now=100,000,000 →
        // notBefore=13,600,000.
        long notBefore = shiftOpenedAtMs is { } open ? Math.Max(shiftFrom, open)
            : shiftEvent?.Kind == "OPEN_SHIFT" ? shiftFrom
            : Math.Max(shiftFrom, nowMs - RemovalMaxAgeMs);
        var dues = new List<FiscalRemovalDue>();
        foreach (var entry in recent)
        {
            if (entry.Kind != "REMOVE_CASH" || entry.CreatedAt < notBefore || entry.Amount is not > 0) continue;
            // Unconfirmed removals are flagged so they can be rechecked. Retryable rejections are
            // flagged false. DONE, RETRIED and BALANCE_IS_NEGATIVE entries are left out.
            if (CashUnconfirmed(entry, nowMs)) dues.Add(new FiscalRemovalDue(entry.ExternalId, entry.Amount.Value, entry.Note, Unconfirmed: true));
            else if (RemovalNotDone(entry)) dues.Add(new FiscalRemovalDue(entry.ExternalId, entry.Amount.Value, entry.Note, false));
        }
        return dues;
    }

    /// <summary>
    /// Внесение на размен после открытия смены по журналу этой кассы: не нужно, не подтверждено
    /// или ещё не сделано.
    /// </summary>
    public static FiscalCashDue CashDue(IReadOnlyList<FiscalIntent> recent, long nowMs)
    {
        // A change deposit is owed only when the latest shift event is an open that recorded a
        // positive expected amount.
        if (recent.FirstOrDefault(IsShiftEvent) is not { Kind: "OPEN_SHIFT", Amount: > 0 } shiftEvent)
            return new FiscalCashDue.None();

        long amount = shiftEvent.Amount!.Value;
        var asked = recent
            .Where(i => i.Kind == "ADD_CASH" && i.CreatedAt >= shiftEvent.CreatedAt && i.Note == NoteChange)
            .ToList();
        // One confirmed change deposit since the open settles it, whatever other attempts say.
        if (asked.Any(i => i.State == "DONE")) return new FiscalCashDue.None();
        // An unconfirmed attempt is reported with its own amount, falling back to the open's
        // amount.
        if (asked.FirstOrDefault(i => CashUnconfirmed(i, nowMs)) is { } unconfirmed)
            return new FiscalCashDue.Unconfirmed(unconfirmed.Amount ?? amount, unconfirmed.ExternalId);
        // No attempt in flight (none at all, or only rejected ones) means the deposit is still to
        // be made. A recent SENDING attempt yields None.
        if (!asked.Any(i => i.State == "SENDING")) return new FiscalCashDue.NotAdded(amount);
        return new FiscalCashDue.None();
    }

    private abstract record OpenStep
    {
        /// <summary>
        /// ByUs is false when the device was already in a shift. Cash holds the change-deposit
        /// outcome.
        /// </summary>
        public sealed record Opened(bool ByUs, FiscalCashOutcome Cash) : OpenStep;
        public sealed record Failed(FiscatFailure Outcome) : OpenStep;
    }

    private abstract record CloseStep
    {
        /// <summary>
        /// ByUs is false when the device was already closed. Report is null whenever no Z-report
        /// data was obtained.
        /// </summary>
        public sealed record Closed(bool ByUs, JsonObject? Report) : CloseStep;
        public sealed record Failed(FiscatFailure Outcome) : CloseStep;
        /// <summary>
        /// Produced only by a non-forced close with unanswered journal entries.
        /// </summary>
        public sealed record Unsettled : CloseStep;
    }
}
