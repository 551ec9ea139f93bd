/*
 * Prints a sale receipt on the cash desk's fiscal registrar, at most once per order, and turns
 * every result into a FiscalSaleOutcome. RunAsync takes the shared gate. RunLockedAsync first
 * reviews earlier journal entries for the same order or table: it asks the registrar about
 * in-flight ones, reuses a printed one with the same content, and hides printed ones whose content
 * differs. Only then does it handle a skip, a missing device, or the send. SendAsync opens or
 * restarts the shift when needed and reacts to each rejection code. After a silence,
 * AfterSilenceAsync asks the registrar and resends once with the same key. Each intent is written
 * to the journal before it is sent and again on every state change (SENDING, REJECTED, UNKNOWN,
 * DONE through the settler), so an interrupted run is settled on the next pass instead of printed
 * twice.
 */
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Пробивает чек продажи на ФР кассы.
///
/// Каждый чек записывается в журнал до отправки на ФР. Поэтому после сбоя или
/// молчания судьбу чека спрашивают у самого ФР, и второй чек на тот же заказ не
/// печатают.
/// </summary>
public sealed class FiscalSaleStep
{
    /// <summary>
    /// Код для случая, которого ФР видеть не может: устройство не указано.
    /// </summary>
    public const string RcNoDevice = "NO_DEVICE";

    /// <summary>
    /// За сколько назад смотреть журнал по столу.
    /// </summary>
    public const long TableMatchWindowMs = 12L * 60 * 60 * 1000;

    /// <summary>Записка в журнале к заказу, который скрыли, потому что меняли уже после чека.</summary>
    public const string NoteOrderChanged = "Заказ изменился после чека: оплата по этому чеку не записана";

    /// <summary>
    /// Shown by ProblemOf when a no-answer failure carries RcNoDevice as its Detail, which is what
    /// NoDevice builds when the registrar has no driver.
    /// </summary>
    public const string MessageNoDevice = "На этой кассе не настроен фискальный регистратор. Укажите его адрес в Настройках → «Фискальный регистратор».";

    /// <summary>
    /// Used for the OUT_OF_PAPER rejection. That problem is retryable, because reloading the paper
    /// clears the cause.
    /// </summary>
    public const string MessagePaper = "В ФР закончилась бумага или открыта крышка. Заправьте ленту и нажмите «Повторить».";

    /// <summary>
    /// Used for SHIFT_TOO_LONG, which is marked not retryable. Only an attempt of kind
    /// FiscalAttempt.RestartShift makes SendAsync close and reopen the shift.
    /// </summary>
    public const string MessageShiftTooLong = "Смена ФР открыта больше 24 часов. Закрыть её — напечатается Z-отчёт — и открыть новую?";

    /// <summary>
    /// Used for RcDocumentSize. It is not retryable, because resending the same body would hit the
    /// same limit.
    /// </summary>
    public const string MessageTooBig = "Чек слишком большой для ФР. Разделите заказ на два.";

    /// <summary>
    /// Text of the Unknown problem that stops a sale whose card was not charged. It is retryable
    /// and cannot be skipped, because a receipt may already exist.
    /// </summary>
    public const string MessageUnknown = "ФР не отвечает, и неизвестно, пробит ли чек. "
        + "Проверьте, что ФР включён и на связи, и нажмите «Проверить ещё раз».";

    /// <summary>Та же причина, но для продажи, которую уже не срывают.</summary>
    public const string MessageUnknownSkipped = "ФР не ответил: пробит ли чек — неизвестно";

    /// <summary>
    /// Rejection code that ProblemOf maps to MessageTooBig instead of the generic rejection text.
    /// </summary>
    private const string RcDocumentSize = "DOCUMENT_SIZE_EXCEEDED";

    /// <summary>Предел длины записки и причины пропуска.</summary>
    private const int NoteMaxChars = 300;

    /// <summary>
    /// Every decision about an earlier receipt is read from this journal, and every state change is
    /// written back to it before or right after talking to the registrar.
    /// </summary>
    private readonly FiscalJournal _journal;
    private readonly FiscalRegistrar _registrar;
    /// <summary>
    /// All runs, settlements and shift operations that share this gate execute one at a time, so
    /// two sales never send for the same order concurrently.
    /// </summary>
    private readonly FiscalGate _gate;
    private readonly FiscalSettler _settler;
    private readonly FiscalShiftService _shifts;
    /// <summary>
    /// Unix milliseconds, used for CreatedAt and UpdatedAt, the table window, payment marks and
    /// pruning.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly Func<string> _newId;

    // Соседи — FiscalServices; отдельный шаг, которому ничего больше не нужно (тесты),
    // собирается через Standalone: свой гейт и свой расчёт.
    public FiscalSaleStep(
        FiscalJournal journal, FiscalRegistrar registrar, FiscalGate gate,
        FiscalSettler settler, FiscalShiftService shifts,
        Func<long>? nowMs = null, Func<string>? newId = null)
    {
        _journal = journal;
        _registrar = registrar;
        _gate = gate;
        _settler = settler;
        _shifts = shifts;
        // The default clock is UTC wall time in milliseconds, so CreatedAt values from different
        // runs compare directly.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The default produces a fresh GUID string for each new receipt key. The registrar refuses
        // a key it has seen before with DUPLICATED_EXTERNAL_ID.
        _newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Wires a step with a new FiscalGate, so its runs are serialized only with the shift service
    /// and settler built here, not with any other gate instance.
    /// </summary>
    internal static FiscalSaleStep Standalone(
        FiscalJournal journal, FiscalRegistrar registrar,
        Func<long> nowMs, Func<string> newId)
    {
        var gate = new FiscalGate();
        var settler = new FiscalSettler(journal, registrar, nowMs);
        var shifts = new FiscalShiftService(journal, registrar, gate, settler, nowMs, newId);
        return new FiscalSaleStep(journal, registrar, gate, settler, shifts, nowMs, newId);
    }

    /// <summary>
    /// <paramref name="attempt"/> по умолчанию обычная печать.
    /// </summary>
    public Task<FiscalSaleOutcome> RunAsync(FiscalSale sale, FiscalAttempt? attempt = null)
        => _gate.ExclusiveAsync(async () =>
        {
            // If a journal write throws FiscalJournalException, the run stops with JournalProblem.
            // Stopped turns that into a skip when the card was already charged.
            try
            {
                // A null attempt becomes Normal, so a SHIFT_TOO_LONG rejection only reports and
                // does not restart the shift.
                return await RunLockedAsync(sale, attempt ?? new FiscalAttempt.Normal()).ConfigureAwait(false);
            }
            catch (FiscalJournalException)
            {
                // Журнал не записался: на ФР не шли (Put стоит перед отправкой).
                return Stopped(sale, JournalProblem(sale), null);
            }
        });

    /// <summary>
    /// Оплата по чеку записана.
    /// </summary>
    public void MarkPaymentRecorded(string externalId)
        => _journal.MarkPaymentRecorded(externalId, _nowMs());

    /// <summary>
    /// Спросить ФР про долги журнала.
    /// </summary>
    public Task<int> SettlePendingAsync()
        => _gate.ExclusiveAsync(() => _settler.SettleAllAsync(_registrar.Driver()));

    /// <summary>
    /// Notes longer than 300 characters are cut to their first 300: for example, a 450-character
    /// note keeps characters 0 to 299. A null note passes through unchanged.
    /// </summary>
    public void MarkOrphan(string externalId, string? note)
        => _journal.MarkOrphan(externalId, note is { Length: > NoteMaxChars } ? note[..NoteMaxChars] : note, _nowMs());

    /// <summary>Убрать из журнала завершённые записи старше <paramref name="olderThanMs"/> мс.</summary>
    public int Prune(long olderThanMs) => _journal.Prune(_nowMs() - olderThanMs);

    // ---------------------------------------------------------------------

    private async Task<FiscalSaleOutcome> RunLockedAsync(FiscalSale sale, FiscalAttempt attempt)
    {
        // A sale without a receipt never touches the journal or the registrar and returns the
        // not_required status.
        var receipt = sale.Receipt;
        if (receipt is null)
        {
            return new FiscalSaleOutcome.NotRequired(
                new FiscalPayDto { Status = "not_required" });
        }

        // The driver may be null when no device is set. Settling earlier entries then reports
        // silence, and sending stops with the no-device problem.
        var driver = _registrar.Driver();

        // --- Журнал: а не печатали ли мы этот чек раньше --------------------------
        FiscalIntent? reusable = null;   // с таким же содержимым и уже пробитый → не печатаем
        // Only an entry the registrar reports as absent, with the same fingerprint, and found
        // before any other candidate is kept for resending. Because the list is newest first, that
        // is the newest such entry.
        FiscalIntent? resend = null;     // ФР его не знает — перепосылаем тот же ключ
        // The order matters: the first printed entry with a matching fingerprint becomes the
        // reused one, and later matches are treated as changed orders.
        foreach (var earlier in EarlierReceipts(sale))
        {
            var current = earlier;
            // These two states mean a send was started but its result was never confirmed, so the
            // journal alone cannot say whether a receipt exists.
            if (current.State is "SENDING" or "UNKNOWN")
            {
                // Пробит ли чек, знает только ФР.
                var settled = driver is null
                    ? new FiscalSettled.Silent(NoDevice())
                    : await _settler.SettleAsync(driver, current).ConfigureAwait(false);
                switch (settled)
                {
                    case FiscalSettled.Silent s:
                        // One unanswered entry ends the whole run: printing a new receipt could
                        // duplicate one the registrar already made.
                        return Unknown(sale, current, s.Problem);

                    case FiscalSettled.Absent:
                        // Чека ФР не знает.
                        if (current.Fingerprint == receipt.Fingerprint
                            && reusable is null && resend is null)
                        {
                            // The rest of this loop is skipped for an absent entry, so it is
                            // neither reused nor hidden.
                            resend = current;   // ключ перевыпускать нельзя: ФР его не забывает
                        }
                        else
                        {
                            // Marking other absent entries REJECTED with FD_NOT_FOUND drops them
                            // from later scans, because EarlierReceipts filters out REJECTED
                            // entries.
                            _journal.Record(current with
                            {
                                State = "REJECTED",
                                Rc = "FD_NOT_FOUND",
                                UpdatedAt = _nowMs(),
                            });
                        }
                        continue;

                    case FiscalSettled.Done d:
                        // The settled intent replaces the journal copy and then goes through the
                        // DONE checks below.
                        current = d.Intent;
                        break;
                }
            }

            if (current.State != "DONE")
            {
                continue; // пробитого чека по нему нет
            }

            // Example: entries A (DONE, same fingerprint, newest) and B (DONE, same fingerprint,
            // older, unpaid). A is reused, and B falls to the next branch and is hidden as
            // orphaned.
            if (current.Fingerprint == receipt.Fingerprint && reusable is null)
            {
                reusable = current;
            }
            else if (!current.PaymentRecorded)
            {
                // Пробит чек с другим содержимым: заказ изменился после чека.
                _journal.MarkOrphan(current.ExternalId, NoteOrderChanged, _nowMs());
            }
            // С записанной оплатой чек не считается осиротевшим.
        }

        // A printed receipt with the same content wins over a resend. The resend candidate is then
        // closed as FD_NOT_FOUND, so its key is never sent.
        if (reusable is not null)
        {
            if (resend is not null)
            {
                _journal.Record(resend with
                {
                    State = "REJECTED",
                    Rc = "FD_NOT_FOUND",
                    UpdatedAt = _nowMs(),
                });
            }
            AppLog.Info("fiscal", $"ФР: чек {reusable.ExternalId} (ФД {reusable.FdNumber}) уже пробит — второй не печатаем");
            // The trailing flag is true here, while fresh prints through FiscalizedFromJournal
            // pass false.
            return new FiscalSaleOutcome.Fiscalized(PayOf(reusable), reusable.ExternalId, reusable.OrderKey, true);
        }

        // A skip is honoured only after the earlier-receipt check, so an already printed receipt
        // is still returned instead of a skip.
        if (attempt is FiscalAttempt.Skip skip)
        {
            if (resend is not null)
            {
                _journal.Record(resend with
                {
                    State = "REJECTED",
                    Rc = skip.Rc,
                    UpdatedAt = _nowMs(),
                });
            }
            // Skipping is allowed if the sale permits it or the card was charged. Otherwise the
            // skip becomes a retryable Unavailable stop that cannot be skipped.
            return sale.CanSkip || sale.CardCharged
                ? Skipped(skip.Reason, skip.Rc, null)
                : new FiscalSaleOutcome.Stopped(new FiscalProblem(
                    FiscalProblemKind.Unavailable, skip.Reason, skip.Rc,
                    Retryable: true, CanSkip: false));
        }

        if (driver is null)
        {
            // ProblemOf turns NoDevice into MessageNoDevice.
            return Stopped(sale, ProblemOf(NoDevice(), null, sale), null);
        }

        // --- Пробиваем ------------------------------------------------------------
        FiscalIntent intent;
        if (resend is not null)
        {
            // The resend keeps the stored key and request body and is logged as SENDING again
            // before the send.
            intent = resend with { State = "SENDING", UpdatedAt = _nowMs() };
            _journal.Record(intent);
        }
        else
        {
            // NewReceiptIntent writes the journal entry with Put before returning. If that write
            // fails, the exception reaches RunAsync before anything is sent.
            intent = NewReceiptIntent(sale, receipt);
        }

        return await SendAsync(driver, sale, receipt, intent, attempt, false).ConfigureAwait(false);
    }

    /// <summary>
    /// <paramref name="shiftHandled"/> — смена уже открыта или перезапущена в этом проходе:
    /// второй раз её не трогаем.
    /// </summary>
    private async Task<FiscalSaleOutcome> SendAsync(
        FiscatDriver driver, FiscalSale sale, FiscalReceiptOutcome.Receipt receipt,
        FiscalIntent intent, FiscalAttempt attempt, bool shiftHandled)
    {
        // Only an explicit false opens a shift here. An unknown status (null) goes straight to the
        // send and relies on the SHIFT_MUST_BE_OPENED rejection.
        if (!shiftHandled && _registrar.Current.Status?.ShiftOpen == false)
        {
            // A null result means the shift was opened. Any other result is the failure that is
            // reported.
            var opened = await _shifts.OpenLockedAsync(driver, ShiftOf(sale)).ConfigureAwait(false);
            if (opened is not null)
            {
                // The intent was never sent, so it is closed as REJECTED with the shift failure's
                // code, and its key is not reused.
                _journal.Record(intent with
                {
                    State = "REJECTED",
                    Rc = RcOf(opened),
                    UpdatedAt = _nowMs(),
                });
                return Stopped(sale, ProblemOf(opened, driver, sale), intent.ExternalId);
            }
            // With shiftHandled set to true, this recursion cannot open the shift again, so the
            // depth is bounded.
            return await SendAsync(driver, sale, receipt, intent, attempt, shiftHandled: true)
                .ConfigureAwait(false);
        }

        // The body is parsed back from the journal, so a resend carries exactly the stored request
        // and key.
        var outcome = await driver.ReceiptAsync(BodyOf(intent)).ConfigureAwait(false);

        if (outcome.IsSuccess)
        {
            return Fiscalized(intent, outcome.Data);
        }

        if (outcome.Rejected is { } rejected)
        {
            // The rejection is journalled before any recovery, so the old key counts as used and
            // recovery sends under a new intent.
            _journal.Record(intent with
            {
                State = "REJECTED",
                Rc = rejected.Rc,
                UpdatedAt = _nowMs(),
            });

            switch (rejected.Rc)
            {
                // When the shift was already handled in this pass, the code falls through to
                // ProblemOf, which reports it as a generic rejection.
                case "SHIFT_MUST_BE_OPENED":
                    // Смена закрылась (или была закрыта снаружи): откроем и пробьём ещё раз.
                    if (shiftHandled)
                    {
                        break;
                    }
                    // The registrar's cached shift status is set to closed before reopening,
                    // because the rejection contradicted it.
                    _registrar.NoteShift(false);
                    var opened = await _shifts.OpenLockedAsync(driver, ShiftOf(sale)).ConfigureAwait(false);
                    if (opened is not null)
                    {
                        return Stopped(sale, ProblemOf(opened, driver, sale), intent.ExternalId);
                    }
                    // A new intent with a new key is needed, because the first key is now recorded
                    // as REJECTED.
                    return await SendAsync(driver, sale, receipt, NewReceiptIntent(sale, receipt), attempt, shiftHandled: true)
                        .ConfigureAwait(false);

                case "SHIFT_TOO_LONG":
                    // Without a RestartShift attempt, this case falls through to the ShiftTooLong
                    // problem, whose message asks the cashier to confirm closing the shift.
                    if (attempt is FiscalAttempt.RestartShift && !shiftHandled)
                    {
                        var restarted = await _shifts.RestartLockedAsync(driver, ShiftOf(sale)).ConfigureAwait(false);
                        if (restarted is not null)
                        {
                            return Stopped(sale, ProblemOf(restarted, driver, sale), intent.ExternalId);
                        }
                        return await SendAsync(driver, sale, receipt, NewReceiptIntent(sale, receipt), attempt, shiftHandled: true)
                            .ConfigureAwait(false);
                    }
                    break;

                // If the settler does not report Done, execution breaks to the generic handling,
                // and the intent stays recorded as REJECTED.
                case "DUPLICATED_EXTERNAL_ID":
                    // ФР этот ключ уже знает: спросим, что он по нему пробил.
                    if (await _settler.SettleAsync(driver, intent).ConfigureAwait(false) is FiscalSettled.Done reconD)
                    {
                        return FiscalizedFromJournal(reconD.Intent);
                    }
                    break;

                default:
                    break;
            }

            var problem = ProblemOf(rejected, driver, sale);
            // Only real rejections are written to the registrar's log. Unavailable, paper, shift
            // and journal problems are not.
            if (problem.Kind == FiscalProblemKind.Rejected)
            {
                // Отказ ФР пишем и в журнал самого ФР.
                await NoteRejectionAsync(driver, intent, rejected).ConfigureAwait(false);
            }
            return Stopped(sale, problem, intent.ExternalId);
        }

        // A result that is neither success nor rejection is taken to carry NoAnswer.
        var silence = outcome.NoAnswer!;
        // When the request surely did not reach the registrar, the key is closed and the sale
        // stops with a retryable transport problem.
        if (!silence.RequestMayHaveReached)
        {
            // До ФР не дошло — чек точно не пробит.
            _journal.Record(intent with
            {
                State = "REJECTED",
                Rc = silence.Code,
                UpdatedAt = _nowMs(),
            });
            return Stopped(sale, ProblemOf(silence, driver, sale), intent.ExternalId);
        }

        // Ответа не было, а могло и получиться: дальше спрашиваем не себя, а ФР.
        var pending = intent with
        {
            State = "UNKNOWN",
            Rc = silence.Code,
            UpdatedAt = _nowMs(),
        };
        // UNKNOWN is journalled before the registrar is asked again, so an interrupted run leaves
        // an entry that the next scan settles first.
        _journal.Record(pending);
        return await AfterSilenceAsync(driver, sale, pending, silence).ConfigureAwait(false);
    }

    /// <summary>
    /// Writing to the registrar's log is best effort. Any failure except OutOfMemoryException is
    /// only logged, and the stop outcome still stands.
    /// </summary>
    private static async Task NoteRejectionAsync(FiscatDriver driver, FiscalIntent intent, FiscatRejected rejection)
    {
        try
        {
            var note = "Galvitec: чек " + intent.ExternalId + " отклонён, rc=" + rejection.Rc;
            await driver.WriteLogAsync(note).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AppLog.Warn("fiscal", "ФР: отказ не записан в журнал ФР: " + error.Message);
        }
    }

    /// <summary>
    /// Ответа не было: спросить ФР, пробит ли чек, и если нет — послать его ещё раз.
    /// </summary>
    private async Task<FiscalSaleOutcome> AfterSilenceAsync(
        FiscatDriver driver, FiscalSale sale, FiscalIntent intent, FiscatNoAnswer silence)
    {
        // Done returns the printed receipt and Silent keeps the outcome unknown. Any other result,
        // in practice Absent, falls through to a single resend under the same key.
        switch (await _settler.SettleAsync(driver, intent).ConfigureAwait(false))
        {
            case FiscalSettled.Done done:
                return FiscalizedFromJournal(done.Intent);

            case FiscalSettled.Silent:
                return Unknown(sale, intent, silence);
        }

        // The key is kept because the registrar may have seen it. A fresh key could print a second
        // receipt.
        var again = intent with { State = "SENDING", UpdatedAt = _nowMs() };
        _journal.Record(again);

        // There is exactly one resend here. Further attempts come from a later RunAsync that
        // settles the UNKNOWN entry.
        var second = await driver.ReceiptAsync(BodyOf(again)).ConfigureAwait(false);
        if (second.IsSuccess)
        {
            return Fiscalized(again, second.Data);
        }

        if (second.Rejected is { } rejected)
        {
            // The registrar knows the key but the settler could not confirm a print, so the entry
            // is kept as UNKNOWN rather than REJECTED.
            if (rejected.Rc == "DUPLICATED_EXTERNAL_ID")
            {
                // Ключ ФР уже знает: спросим ещё раз, пробит ли чек.
                if (await _settler.SettleAsync(driver, again).ConfigureAwait(false) is FiscalSettled.Done done)
                {
                    return FiscalizedFromJournal(done.Intent);
                }
                var copy = again with
                {
                    State = "UNKNOWN",
                    Rc = rejected.Rc,
                    UpdatedAt = _nowMs(),
                };
                _journal.Record(copy);
                return Unknown(sale, copy, silence);
            }

            // Other rejections of the resend close the key and stop the sale. Unlike SendAsync,
            // nothing is written to the registrar's log here.
            _journal.Record(again with
            {
                State = "REJECTED",
                Rc = rejected.Rc,
                UpdatedAt = _nowMs(),
            });
            return Stopped(sale, ProblemOf(rejected, driver, sale), again.ExternalId);
        }

        // Снова молчание — хуже не стало: запись в журнале уже говорит, что исход неизвестен.
        var silence2 = second.NoAnswer!;
        // The second silence's code replaces the first in the journal and in the reported outcome.
        var unknown = again with
        {
            State = "UNKNOWN",
            Rc = silence2.Code,
            UpdatedAt = _nowMs(),
        };
        _journal.Record(unknown);
        return Unknown(sale, unknown, silence2);
    }

    // ----------------------------------------------------------------- журнал

    /// <summary>
    /// Чеки этого заказа, которые ФР мог пробить раньше: по ключу заказа и по столу.
    /// </summary>
    private List<FiscalIntent> EarlierReceipts(FiscalSale sale)
    {
        // First come entries for the same pay key, then recent unsettled or registrar-only-paid
        // entries for the same table.
        var byFingerprint = _journal.ReceiptsOf(sale.PayKey);
        // A 12-hour window: for example, at now = 100,000,000 ms only table entries created at
        // 56,800,000 ms or later match.
        var since = _nowMs() - TableMatchWindowMs;

        // A null OrderId on either side matches any order at that table. A sale without a table
        // gets no table matches.
        IEnumerable<FiscalIntent> byTable = sale.TableId is { } tableId
            ? _journal.Unsettled().Concat(_journal.PaidOnFrOnly())
                .Where(i => i.TableId == tableId
                            && i.CreatedAt >= since
                            && (i.OrderId == null || sale.OrderId == null || i.OrderId == sale.OrderId))
            : Array.Empty<FiscalIntent>();

        // DistinctBy keeps the first copy, so an entry found by pay key wins over its table copy.
        // The filter runs after deduplication. Ties on CreatedAt are broken by ExternalId in
        // descending ordinal order so the scan order is stable.
        return byFingerprint.Concat(byTable)
            .DistinctBy(i => i.ExternalId)
            // Отказы ФР и скрытые чеки не в счёт.
            .Where(i => i.State != "REJECTED" && !i.Orphan)
            // Новейшие первыми.
            .OrderByDescending(i => i.CreatedAt)
            .ThenByDescending(i => i.ExternalId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Each call issues a new key and journals a new SENDING entry, so it must only be called when
    /// a fresh receipt is really meant.
    /// </summary>
    private FiscalIntent NewReceiptIntent(FiscalSale sale, FiscalReceiptOutcome.Receipt receipt)
    {
        var externalId = _newId();
        var now = _nowMs();

        // The body is deep-cloned so the sale's receipt body is not changed when externalId is
        // written into it.
        var body = (JsonObject)receipt.Body.DeepClone();
        // The key inside the request matches the journal ExternalId. That shared key is what lets
        // the settler look the receipt up on the registrar.
        body["externalId"] = externalId;

        var intent = new FiscalIntent
        {
            ExternalId = externalId,
            Kind = "RECEIPT",
            OrderKey = sale.PayKey,
            TableId = sale.TableId,
            OrderId = sale.OrderId,
            RequestJson = FiscatJson.Text(body),
            Fingerprint = receipt.Fingerprint,
            State = "SENDING",
            ReceiptSum = receipt.ReceiptSum,
            Change = receipt.Change,
            ShiftId = sale.ShiftId,
            PayJson = sale.PayJson,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The entry is stored before the caller sends, so a crash after the send still leaves a
        // SENDING entry to settle.
        _journal.Put(intent);
        return intent;
    }

    /// <summary>
    /// A stored body that does not parse throws InvalidOperationException, which RunAsync does not
    /// convert into a journal problem.
    /// </summary>
    private static JsonObject BodyOf(FiscalIntent intent)
        => FiscatJson.ParseObject(intent.RequestJson)
            ?? throw new InvalidOperationException("В журнале ФР нет тела чека " + intent.ExternalId + ".");

    /// <summary>
    /// A successful receipt shows that the shift is open. The settler records DONE with the
    /// registrar's document data and returns the updated intent.
    /// </summary>
    private FiscalSaleOutcome Fiscalized(FiscalIntent intent, FiscalDocRef doc)
    {
        _registrar.NoteShift(true);
        return FiscalizedFromJournal(_settler.Done(intent, doc));
    }

    /// <summary>
    /// Builds the outcome from journal data only, with the reuse flag set to false.
    /// </summary>
    private static FiscalSaleOutcome FiscalizedFromJournal(FiscalIntent intent)
        => new FiscalSaleOutcome.Fiscalized(PayOf(intent), intent.ExternalId, intent.OrderKey, false);

    /// <summary>
    /// Cash and NonCash are the parts sent to the register. PrintedAt is the intent's
    /// CreatedAt, not a device time.
    /// </summary>
    internal static FiscalPayDto PayOf(FiscalIntent intent) => new FiscalPayDto
    {
        Status = "fiscalized",
        ExternalId = intent.ExternalId,
        FdNumber = intent.FdNumber,
        Fpd = intent.Fpd,
        ShiftNumber = intent.FrShiftNumber,
        ReceiptNumber = intent.ReceiptNumber,
        Online = intent.Online,
        SerialNumber = intent.SerialNumber,
        ReceiptSum = intent.ReceiptSum,
        Cash = FiscalDocumentReporter.SplitOf(intent).Cash,
        NonCash = FiscalDocumentReporter.SplitOf(intent).NonCash,
        Change = intent.Change,
        PrintedAt = FiscalDocumentReporter.IsoInstant(intent.CreatedAt),
        Request = FiscatJson.ParseObject(intent.RequestJson),
        Response = FiscatJson.ParseObject(intent.ResponseJson),
    };

    // ------------------------------------------------------------------ исходы

    private static FiscalShiftContext ShiftOf(FiscalSale sale) => new(
        sale.ShiftId,
        sale.Cashier,
        sale.ExpectedCash);

    /// <summary>
    /// Если по карте деньги уже взяты, продажу не срываем: чек пропускаем с причиной.
    /// </summary>
    private static FiscalSaleOutcome Stopped(FiscalSale sale, FiscalProblem problem, string? externalId)
        => sale.CardCharged
            ? Skipped(problem.Message, problem.Rc, externalId)
            : new FiscalSaleOutcome.Stopped(problem);

    /// <summary>
    /// Logs a warning, then either skips, when the card was charged and the sale must go on, or
    /// stops with a retryable Unknown problem.
    /// </summary>
    private static FiscalSaleOutcome Unknown(FiscalSale sale, FiscalIntent intent, FiscatFailure problem)
    {
        AppLog.Warn("fiscal", $"ФР: судьба чека {intent.ExternalId} неизвестна ({RcOf(problem)})");

        return sale.CardCharged
            ? Skipped(MessageUnknownSkipped, RcOf(problem), intent.ExternalId)
            : new FiscalSaleOutcome.Stopped(new FiscalProblem(
                FiscalProblemKind.Unknown, MessageUnknown, RcOf(problem),
                Retryable: true, CanSkip: false));
    }

    /// <summary>
    /// Only the reason is cut to 300 characters. The rc and the key are kept whole.
    /// </summary>
    private static FiscalSaleOutcome Skipped(string reason, string rc, string? externalId)
        => new FiscalSaleOutcome.Skipped(new FiscalPayDto
        {
            Status = "skipped",
            ExternalId = externalId,
            SkipReason = reason.Length > NoteMaxChars ? reason[..NoteMaxChars] : reason,
            Rc = rc,
        });

    /// <summary>
    /// NoDevice is built only when there is no driver. RcOf and ProblemOf recognise it by
    /// RcNoDevice in Detail.
    /// </summary>
    private static FiscatNoAnswer NoDevice()
        => new FiscatNoAnswer(FiscatNoAnswerKind.Unreachable, RcNoDevice, false);

    /// <summary>
    /// Skipping follows the sale's own CanSkip, unlike the Unknown stop, which never allows it.
    /// </summary>
    private static FiscalProblem JournalProblem(FiscalSale sale) => new(
        FiscalProblemKind.Journal,
        "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. " +
        "Проверьте, что на диске компьютера есть свободное место, и повторите.",
        "JOURNAL_NOT_WRITTEN",
        Retryable: true, CanSkip: sale.CanSkip);

    /// <summary>
    /// The no-device answer reports RcNoDevice. Every other failure reports its own Code.
    /// </summary>
    private static string RcOf(FiscatFailure failure) => failure switch
    {
        FiscatNoAnswer { Detail: RcNoDevice } => RcNoDevice,
        _ => failure.Code,
    };

    /// <summary>
    /// То, что кассир увидит.
    /// </summary>
    private static FiscalProblem ProblemOf(FiscatFailure failure, FiscatDriver? driver, FiscalSale sale)
    {
        var rc = RcOf(failure);
        // With no driver, the registrar texts get an empty address.
        var address = driver?.Address ?? string.Empty;

        // Every no-answer failure is a retryable Unavailable problem. Only the text differs for
        // the no-device case.
        if (failure is FiscatNoAnswer noAnswer)
        {
            return new FiscalProblem(
                FiscalProblemKind.Unavailable,
                noAnswer.Detail == RcNoDevice ? MessageNoDevice : FiscalTexts.Problem(noAnswer, address),
                rc, Retryable: true, CanSkip: sale.CanSkip);
        }

        // Any failure that is not a no-answer must be a FiscatRejected. Any other type would throw
        // InvalidCastException here.
        var rejected = (FiscatRejected)failure;
        switch (rejected.Rc)
        {
            // Журнал на диске не записался (нет места, нет прав): команду на пробитие
            // не посылали вовсе.
            case "JOURNAL_NOT_WRITTEN":
                // Reuses JournalProblem so this code produces the same text and kind as a failed
                // local journal write.
                return JournalProblem(sale);

            case "OUT_OF_PAPER":
                return new FiscalProblem(FiscalProblemKind.Paper,
                    MessagePaper, rc, Retryable: true, CanSkip: sale.CanSkip);

            // Not retryable, because a plain retry gets the same rejection until the shift is
            // restarted.
            case "SHIFT_TOO_LONG":
                return new FiscalProblem(FiscalProblemKind.ShiftTooLong,
                    MessageShiftTooLong, rc, Retryable: false, CanSkip: sale.CanSkip);

            case RcDocumentSize:
                return new FiscalProblem(FiscalProblemKind.Rejected,
                    MessageTooBig, rc, Retryable: false, CanSkip: sale.CanSkip);

            default:
                // These codes describe the registrar's own state, so they are reported as
                // Unavailable and retryable instead of as a rejection of the receipt.
                if (UnavailableCodes.Contains(rejected.Rc))
                {
                    return new FiscalProblem(
                        FiscalProblemKind.Unavailable,
                        FiscalTexts.Problem(rejected, address), rc,
                        Retryable: true, CanSkip: sale.CanSkip);
                }
                break;
        }

        // Остальное — отказ ФР, а не транспорта: повтор упрётся в ту же причину.
        AppLog.Error("fiscal", "ФР отклонил чек: " + rejected.Rc + " " + rejected.Message);
        // Example: for the message "  bad tax  " the text becomes "ФР отклонил чек (rc): bad tax".
        // A blank message adds nothing after the parenthesis.
        var detail = string.IsNullOrWhiteSpace(rejected.Message)
            ? string.Empty : ": " + rejected.Message.Trim();
        return new FiscalProblem(
            FiscalProblemKind.Rejected,
            "ФР отклонил чек (" + rejected.Rc + ")" + detail,
            rc, Retryable: false, CanSkip: sale.CanSkip);
    }

    /// <summary>
    /// Коды отказов ФР, которые говорят о беде самого ФР, а не чека.
    /// </summary>
    private static readonly HashSet<string> UnavailableCodes = new(StringComparer.Ordinal)
    {
        "CORE_IS_BLOCKED",
        "CORE_IS_NOT_ACTIVATED",
        "FISCAL_MODULE_EXPIRED",
        "FISCAL_MODULE_ERROR",
        "DATETIME_ERROR",
        "KEYS_ERROR",
        "OUT_OF_DISK_SPACE_ERROR",
    };
}
