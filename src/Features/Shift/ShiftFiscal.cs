using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Features.Payment;
using static EldeVex.Core.Fiscal.FiscalCashOutcome;
using static EldeVex.Core.Fiscal.FiscalShiftOutcome;

namespace EldeVex.Features.Shift
{
    // The shift's fiscal face: surface §4.3, §4.5, §4.6. Asks the register
    // (`FiscalServices`, §16.3) and prints — never touches the wire itself.
    //
    // Flushing after a question is safe anywhere — `FlushDocuments` only
    // completes an already-recorded print.
    public sealed class ShiftFiscal
    {
        // The marker left against a receipt the cashier reports unpaid
        // (surface §4.5).
        public const string NoteMarkedUnpaid    =
            "Кассир отметил: оплата по чеку не записана";
        // The source a paid-out sum of the drawer's fixes its note with
        // (closing check, surface §3.3).
        public const string PaidFromDrawerSource = "KASSA_CASH";

        // The perceived progress lines of the long waits (surface §1.2,
        // §16.7). One set, so the shift panel, Settings and Cash keep
        // reading alike while a question is on the wire.
        public const string BusyOpening  = "Открываем смену ФР…";
        public const string BusyClosing  = "Закрываем смену ФР: печатается Z-отчёт…";
        public const string BusyReport   = "ФР печатает отчёт…";
        public const string BusyCash     = "Сверяемся с ФР…";
        public const string BusyRemove   = "Изымаем на ФР…";

        // The hall's pending-removals strip shows up to this many rows
        // (surface §4.6.7); its head carries the total, so nothing is
        // summed away.
        public const int RemovalRows = 5;

        readonly FiscalCheckout _checkout;
        readonly ShiftStore _shifts;
        readonly FiscalServices _fiscal;
        readonly Func<IReadOnlyDictionary<string, string>> _tableNumbers;
        readonly Func<long> _nowMs;

        public ShiftFiscal(FiscalCheckout checkout, ShiftStore shifts, FiscalServices fiscal,
            Func<IReadOnlyDictionary<string, string>>? tableNumbers = null, Func<long>? nowMs = null)
        {
            _checkout = checkout;
            _shifts = shifts;
            _fiscal = fiscal;
            // Without a lookup, no table number is ever found and every unpaid line reads «стол
            // неизвестен».
            _tableNumbers = tableNumbers ?? (() => new Dictionary<string, string>());
            // Unix milliseconds, UTC; injectable so the due derivations can be tested at a fixed
            // time.
            _nowMs = nowMs ?? (() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        public bool Active => _checkout.Active;
        public FiscalServices Services => _fiscal;

        // The shift's fiscal status, refreshed only when the data is older
        // than ten minutes (surface §16.7.8).
        public async Task RefreshStatusAsync()
        {
            if (!Active)
            {
                return;
            }

            try
            {
                // StaleAfterMs is the ten minutes. Any failure is only logged, so this method does
                // not throw to its callers. The default token means the wait cannot be cancelled.
                await _fiscal.Registrar.RefreshIfStaleAsync(FiscalRegistrar.StaleAfterMs, default(CancellationToken));
            }
            catch (System.Exception e)
            {
                AppLog.Warn("fiscal", "состояние ФР не узнали: " + e.Message);
            }
        }

        // The intent's shift context from the shift in the context — its
        // id tags the intent, the worker's name rides in the receipt, and
        // the shift's expected cash is the total this shift's cash
        // operations compare their sums with.
        public FiscalShiftContext Context() => ContextOf(_shifts.Current);

        // Opening the device's shift (surface §4.6, variant A).
        public async Task<FiscalShiftOutcome?> OpenForShiftAsync(FiscalIfOpen ifOpen)
        {
            if (!Active)
            {
                // Null means no fiscal checkout; callers tell it apart from a register outcome.
                return null;
            }

            var outcome = await _fiscal.Shifts.OpenForShiftAsync(Context(), ifOpen);
            _checkout.FlushDocuments();
            return outcome;
        }

        // The session end's fiscal part (surface §4.5.7, §4.6.3): the gate
        // that arms the close check. `skipFr` applies the close without
        // talking the register at all. An unreachable register leaves the
        // shift as it was.
        public async Task<ShiftCloseGate> CloseForShiftAsync(bool skipFr)
        {
            if (!Active)
            {
                return new ShiftCloseGate.Ready(false);
            }

            var ctx = Context();

            // Marking before deciding (surface §4.5.5): a sale a moment ago
            // whose ticket was genuinely unpaid must not sit in the
            // orphaned list as a normal receipt.
            if (!skipFr)
            {
                try
                {
                    await _fiscal.Sales.SettlePendingAsync();
                }
                catch (System.Exception e)
                {
                    AppLog.Warn("fiscal", "судьбу чеков без ответа не выяснили: " + e.Message);
                }
            }

            var unpaid = UnpaidReceipts();
            // The orphaned-receipt gate comes before the skipFr branch, so skipping the register
            // still cannot close past unpaid receipts. These early returns do not flush documents.
            if (unpaid.Count > 0)
            {
                return new ShiftCloseGate.Unpaid(unpaid);
            }

            // Nothing was asked of the register on this path; the refresh only updates the cached
            // status the panel shows.
            if (skipFr)
            {
                await RefreshStatusAsync();
                return new ShiftCloseGate.Ready(false);
            }

            // Never forced here; forcing is left to CloseManuallyAsync.
            var outcome = await _fiscal.Shifts.CloseAsync(ctx, false);
            ShiftCloseGate gate;
            switch (outcome)
            {
                case FiscalShiftOutcome.Closed closed:
                    gate = new ShiftCloseGate.Ready(closed.ByUs, closed.Report);
                    break;
                case FiscalShiftOutcome.Failed failed:
                    await RefreshStatusAsync();  // stay honest with the truth found
                    gate = new ShiftCloseGate.Problem(failed.Message);
                    break;
                // Any other outcome, NoDevice included, lets the session close with ByUs false and
                // no report.
                default:
                    gate = new ShiftCloseGate.Ready(false);
                    break;
            }

            // Flushed after every register answer, a Failed close included.
            _checkout.FlushDocuments();
            return gate;
        }

        // The orphaned receipts to name on the close report (surface
        // §4.5.9), joined with the hall's table numbers.
        public IReadOnlyList<UnpaidReceipt> UnpaidReceipts()
        {
            var numbers = _tableNumbers();
            // Rows keep the order the journal returns them in.
            return _fiscal.Journal.PaidOnFrOnly()
                .Select(entry => UnpaidOf(entry, numbers))
                .ToList();
        }

        // The cashier reports a receipt unpaid (§16.8.1): the ticket stays
        // open.
        public void MarkUnpaid(string externalId) =>
            _checkout.Orphaned(externalId, NoteMarkedUnpaid);

        // The manual tools (surface §4.6.4.b, §4.6.12): the same operations
        // as the gate's, with an explicit decision instead of a sheet.
        public async Task<FiscalShiftOutcome> OpenManuallyAsync()
        {
            // Unlike the gate methods, the manual and cash tools do not check Active before asking
            // the register.
            var outcome = await _fiscal.Shifts.OpenForShiftAsync(Context(), FiscalIfOpen.Keep);
            _checkout.FlushDocuments();
            return outcome;
        }

        public async Task<FiscalShiftOutcome> CloseManuallyAsync(bool force)
        {
            var outcome = await _fiscal.Shifts.CloseAsync(Context(), force);
            _checkout.FlushDocuments();
            return outcome;
        }

        // The cash tools (surface §4.6.6, §4.6.8–10).
        public async Task<FiscalCashOutcome> AddCashDueAsync()
        {
            var outcome = await _fiscal.Shifts.AddCashDueAsync(Context());
            _checkout.FlushDocuments();
            return outcome;
        }

        // Deciding where the sum stands (surface §4.6.8) — only the
        // cashier's tap here asks.
        public async Task<FiscalCashOutcome> RecheckCashAsync(string externalId)
        {
            var outcome = await _fiscal.Shifts.RecheckCashAsync(externalId);
            _checkout.FlushDocuments();
            return outcome;
        }

        // Retrying one pending removal now (surface §4.6.7) — an explicit
        // tap, outside any automatic schedule.
        public async Task<FiscalCashOutcome> RetryRemovalAsync(string externalId)
        {
            var outcome = await _fiscal.Shifts.RetryRemovalAsync(externalId);
            _checkout.FlushDocuments();
            return outcome;
        }

        // The close dialog's drawer fix (surface §3.3): paper taken from
        // the drawer is drawer money out, sent as a removal in the
        // background.
        public void PaidFromDrawer(long amountMinor, string note)
        {
            // Zero or negative sums, or no fiscal checkout, send nothing and log nothing.
            if (!Active || amountMinor <= 0)
            {
                return;
            }

            // The context is taken now, on the caller's thread, so the removal carries the shift
            // current at the tap even if the shift changes before the background call runs.
            var ctx = Context();
            // Fire-and-forget: the caller returns at once and never sees the outcome, only the log
            // does. Every exception is caught inside, because nothing awaits this task.
            // FlushDocuments runs only after the removal returned an outcome; a throw skips it.
            _ = Task.Run(async () =>
            {
                try
                {
                    var outcome = await _fiscal.Shifts.RemoveCashAsync(amountMinor, ctx, note).ConfigureAwait(false);
                    AppLog.Info("fiscal", $"изъятие {amountMinor} ({note}): {outcome.GetType().Name}");
                    _checkout.FlushDocuments();
                }
                catch (System.Exception e)
                {
                    AppLog.Warn("fiscal", $"изъятие {amountMinor} ({note}) не отправлено: {e.Message}");
                }
            });
        }

        // The local derivations the shift panel reminds from (surface
        // §4.6.8, §4.6.7: local, not the wire).
        public FiscalCashDue CashDue() => FiscalShiftService.CashDue(_fiscal.Journal.Attention(), _nowMs());

        // The removals still awaited (surface §4.3.5), judged against the
        // register's shift opening time.
        public IReadOnlyList<FiscalRemovalDue> RemovalsDue()
        {
            var latest = _fiscal.Registrar.Current;
            // The opening time comes from the registrar's cached state, not a fresh question, so
            // it is only as current as the last refresh.
            return FiscalShiftService.RemovalsDue(
                _fiscal.Journal.Attention(),
                _nowMs(),
                FiscalShiftService.ShiftOpenedAtMs(latest.Status, latest.StatusAtMs));
        }

        // The cash-made reports (surface §4.8), asked of the device.
        public Task<FiscalReportOutcome<FiscalReportSummary>> XReportAsync() =>
            _fiscal.Shifts.XReportAsync();

        public Task<FiscalReportOutcome<FiscalCashReport>> CashReportAsync() =>
            _fiscal.Shifts.CashReportAsync(true);

        // The shift note a money operation is journaled under (surface
        // §4.3.2, §4.6.9).
        internal static string SupplyNote(string? supplier) =>
            string.IsNullOrWhiteSpace(supplier) ? "Поставка" : "Поставка: " + supplier!.Trim();

        internal static string ExpenseNote(string? name) =>
            string.IsNullOrWhiteSpace(name) ? "Расход" : "Расход: " + name!.Trim();

        // Exposed for unit tests: the pure pieces.
        internal static FiscalShiftContext ContextOf(ShiftDto? shift) =>
            new(
                string.IsNullOrEmpty(shift?.Id) ? null : shift!.Id,
                shift?.CashierName,
                shift is null ? null : FiscalReceiptBuilder.Minor(ShiftStore.ExpectedCashOf(shift)));

        internal static UnpaidReceipt UnpaidOf(FiscalIntent entry, IReadOnlyDictionary<string, string> tableNumbers) =>
            new(
                entry.ExternalId,
                entry.TableId,
                entry.TableId is not null && tableNumbers.TryGetValue(entry.TableId, out var number) ? number : null,
                entry.ReceiptNumber,
                entry.ReceiptSum,
                entry.CreatedAt);

        // "стол № 5, чек № 142, 1 200,40 ₽" — the one line the close panel
        // names an orphaned receipt with (surface §4.5.9), absent parts
        // drop whole.
        internal static string Money(long minor) => Core.Formatting.Money.RubFromKopecks(minor);

        internal static string UnpaidLine(UnpaidReceipt receipt)
        {
            // The table part is always present; the receipt number and sum drop out when null.
            // Table "5", number 142, no sum gives «стол № 5, чек № 142».
            var parts = new List<string>(3)
            {
                receipt.TableNumber is { } table ? "стол № " + table : "стол неизвестен",
            };
            if (receipt.ReceiptNumber is { } number)
            {
                // Formatted with the invariant culture, so the number does not change with the
                // machine's locale.
                parts.Add("чек № " + number.ToString(CultureInfo.InvariantCulture));
            }
            if (receipt.Sum is { } sum)
            {
                parts.Add(Money(sum));
            }
            return string.Join(", ", parts);
        }

        // The shift panel's open result (surface §4.6.2, §4.6.3),
        // or null when nothing is worth saying.
        internal static string? OpenNote(FiscalShiftOutcome outcome) => outcome switch
        {
            FiscalShiftOutcome.Failed failed => "Смена ФР не открыта. " + failed.Message + " "
                + "Её откроет первый чек; открыть вручную можно в Настройках → «Фискальный регистратор».",
            Opened { Cash: FiscalCashOutcome.Failed failed } => $"Смена ФР открыта, но размен {Money(failed.Amount)} " +
                "на ФР не внесён. " + failed.Message + " " +
                "Внести можно в Настройках → «Фискальный регистратор».",
            Opened { Cash: Unknown unknown } =>
                $"Смена ФР открыта. Внесение размена {Money(unknown.Amount)} " +
                "не подтверждено — проверьте в Настройках → «Фискальный регистратор».",
            _ => null,
        };

        // The hall's pending-op rows (surface §4.6.8):
        //   🟡 Размен на ФР не внесён: <сумма>. Без него ФР не даст
        //      оформить возврат наличными. [Проверить]
        //   🟡 Внесение <сумма> не подтверждено: ФР не ответил.
        //      Касса сама его не повторяет.
        internal static string? CashDueRowText(FiscalCashDue? due) => due switch
        {
            FiscalCashDue.NotAdded notAdded =>
                $"Размен на ФР не внесён: {Money(notAdded.Amount)}. " + "Без него ФР не даст оформить возврат наличными.",
            FiscalCashDue.Unconfirmed unconfirmed =>
                $"Внесение {Money(unconfirmed.Amount)} не подтверждено: " + "ФР не ответил. Касса сама его не повторяет.",
            _ => null,
        };

        // The row of one removal still awaited (surface §4.6.12):
        // unconfirmed or not made, with the note's reason when there is one.
        internal static string RemovalRowText(FiscalRemovalDue due)
        {
            // Trailing dots are cut so the text's own "." is not doubled: "недостача." becomes
            // "недостача". A null or blank note gives no reason part.
            var reason = due.Note?.Trim().TrimEnd('.');
            var reasonLine = reason is { Length: > 0 } ? reason : null;
            // With a reason: «… не подтверждено — недостача. ФР не ответил…»; without one, a colon
            // joins straight to «ФР не ответил».
            if (due.Unconfirmed)
            {
                return $"Изъятие {Money(due.Amount)} не подтверждено" +
                    (reasonLine is not null ? " — " + reasonLine + ". " : ": ") +
                    "ФР не ответил. Касса сама его не повторяет.";
            }
            return $"Изъятие {Money(due.Amount)} " + "на ФР не сделано" +
                (reasonLine is not null ? " — " + reasonLine + "." : ".");
        }

        internal static string RemovalActionTitle(FiscalRemovalDue due) =>
            due.Unconfirmed ? "Проверить" : "Изъять";

        // «и ещё 2» (surface §4.6.7): the strip's remainder.
        internal static string RemovalsMoreText(int more) =>
            "и ещё " + more.ToString(CultureInfo.InvariantCulture);

        // The strip's line: the removal's sum and the remainder the rows
        // cannot show.
        internal static string RemovalStripText(FiscalRemovalDue due, int more) =>
            "Изъятие " + Money(due.Amount) + " на ФР не подтверждено" +
            (more > 0 ? " " + RemovalsMoreText(more) : string.Empty);

        // Retrying one removal now (surface §4.6.7).
        internal static string RemovalResultText(FiscalCashOutcome outcome) => outcome switch
        {
            Done done => "Изъятие " + Money(done.Amount) + " на ФР сделано.",
            FiscalCashOutcome.Failed failed => "Изъятие на ФР не сделано. " + failed.Message,
            // Still unconfirmed (surface §4.6.12): the register's own
            // words, which name what to do about it.
            Unknown unknown => unknown.Message
                ?? "ФР не ответил: изъятие " + Money(unknown.Amount) + " не подтверждено.",
            _ => "Изымать нечего.",
        };

        // The Fiscal Operation Notice (surface §1.11): the outcome class
        // and the sum, each fact once.
        internal static string CashResultText(FiscalCashOutcome outcome) => outcome switch
        {
            Done done => "Размен " + Money(done.Amount) + " на ФР внесён.",
            FiscalCashOutcome.Failed failed => "Размен на ФР не внесён. " + failed.Message,
            Unknown unknown =>
                "ФР не ответил: внесение " + Money(unknown.Amount) + " не подтверждено.",
            _ => "Вносить нечего.",
        };

        // The title of a manual cash operation; other kinds show as they are.
        internal static string CashOperationTitle(string kind) => kind switch
        {
            "MANUAL_ADD" => "Внесение",
            "MANUAL_SUB" => "Изъятие",
            _ => kind,
        };

        // The shift-bar's fiscal line, shared by every screen that carries
        // it (surface §4.3.3, §2.12): absent when there is no register or
        // it is off, the register's or cached state's label otherwise.
        internal static string? FiscalShiftLine(
            bool fiscalOn,
            FiscalRegistrar.State device,
            System.TimeZoneInfo zone
        ) {
            // Null in both cases, switched off or no enabled profile, so the bar drops the line;
            // "нет данных" only when the device is set up but no status is known yet.
            if (!fiscalOn)
            {
                return null;
            }
            var profile = device.Profile;
            if (profile is null || !profile.Enabled)
            {
                return null;
            }
            var status = device.Status;
            return status is null ? "нет данных" : FiscalTexts.Shift(status, zone);
        }

        // The already-open question's line (surface §4.6.4):
        // «Смена ФР открыта с 18.05, 09:00» or, unknown, «Смена ФР открыта» —
        // the part carries its own space.
        internal static string AlreadyOpenQuestion(long? openedAtEpochSec, System.TimeZoneInfo zone)
        {
            // Null, zero or negative times count as unknown. The time is shown in the given zone;
            // 09:00 on 18 May reads " с 18.05, 09:00".
            var since = openedAtEpochSec is > 0 and var epoch
                ? " с " + System.TimeZoneInfo.ConvertTime(System.DateTimeOffset.FromUnixTimeSeconds(epoch), zone)
                    .ToString("dd.MM, HH:mm", CultureInfo.InvariantCulture)
                : string.Empty;
            return "Смена ФР открыта" + since + ". Закрыть её — напечатается Z-отчёт — " +
                   "и открыть новую?";
        }

        // The close failure's text (surface §4.6.3): the register's words,
        // then the ways on.
        internal static string CloseProblemText(string message) =>
            message + "\n\nМожно повторить. Можно закрыть смену без ФР — тогда смену ФР нужно будет закрыть позже в Настройках → «Фискальный регистратор».";

        // The Z-report's four numbers, one line (surface §4.8.2):
        // «чеков 3 на 170,00 ₽, возвратов 2 на 30,00 ₽».
        internal static string ReportLine(FiscalReportSummary report)
        {
            // With RefundCount 0 the refund part is omitted, and the line ends after the income
            // sum.
            var refundsPart = report.RefundCount > 0
                ? ", возвратов " + report.RefundCount.ToString(CultureInfo.InvariantCulture)
                    + " на " + Money(report.RefundSum)
                : string.Empty;
            return $"чеков {report.IncomeCount.ToString(CultureInfo.InvariantCulture)} на "
                + Money(report.IncomeSum) + refundsPart;
        }

        // Shift result as prose (surface §16.8.1).
        internal static string ShiftResultText(FiscalShiftOutcome outcome) => outcome switch
        {
            Opened { ByUs: false } => "Смена ФР уже открыта.",
            Opened { Cash: NotNeeded } => "Смена ФР открыта.",
            Opened { Cash: Done done } =>
                "Смена ФР открыта, размен " + Money(done.Amount) + " внесён.",
            Opened { Cash: FiscalCashOutcome.Failed failed } =>
                "Смена ФР открыта, но размен " + Money(failed.Amount) + " не внесён. " +
                failed.Message,
            Opened { Cash: Unknown unknown } =>
                "Смена ФР открыта. Внесение размена " + Money(unknown.Amount) +
                " не подтверждено.",
            Opened => "Смена ФР открыта.",
            Closed { ByUs: false } => "Смена ФР уже закрыта.",
            Closed { Report: { } report } => "Смена ФР закрыта. Z-отчёт: "
                + ReportLine(report) + ".",
            Closed => "Смена ФР закрыта. Z-отчёт — на ленте.",
            AlreadyOpen => "Смена ФР уже открыта.",
            NoDevice => "На этой кассе ФР не задан или выключен.",
            FiscalShiftOutcome.Failed failed => failed.Message,
            _ => string.Empty,
        };
    }
}
