/*
 * Builds, from one snapshot of the registrar, the cashier's shift, the journal's intents needing
 * attention and the refund tasks, the ordered list of strips shown above the shell. When fiscal
 * mode is off, the list is empty. Otherwise it starts with the unpaid-receipt strip, and the
 * remaining strips are built only when the registrar's profile exists and is enabled. Those are
 * the refund strips, then either the shift group, when the registrar reports an open shift, or the
 * shift-not-opened strip. RefundSubject formats the subject named in the refund strips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Shell;

/// <summary>
/// Strips about the fiscal registrar's state shown above the shell; the shared phrases come from <see cref="ShiftFiscal"/>.
/// </summary>
public static class FiscalStrips
{
    // Less than an hour left on the registrar's shift: the cashier is warned ahead.
    private const long ShiftSoonSec = 3600;

    /// <summary>
    /// Strips come out in a fixed order: unpaid receipts, refund in doubt, refund due, shift
    /// expiry, cashier's shift closed, cash float, removals; the shift-not-opened strip takes the
    /// place of the shift group.
    /// </summary>
    public static IReadOnlyList<FiscalStrip> Of(
        bool fiscalOn,
        FiscalRegistrar.State device,
        bool shiftLoaded,
        bool shiftOpen,
        string openProblem,
        IReadOnlyList<FiscalIntent> attention,
        IReadOnlyDictionary<string, string> tableNumbers,
        long nowMs,
        TimeZoneInfo zone,
        IReadOnlyList<FiscalTaskDto> refunds = null)
    {
        if (!fiscalOn)
            return System.Array.Empty<FiscalStrip>();

        var strips = new List<FiscalStrip>();

        // Receipts the registrar completed but whose payment was not recorded, excluding orphans,
        // oldest first.
        var unpaid = attention
            .Where(i => i is
            {
                Kind: "RECEIPT",
                State: "DONE",
                PaymentRecorded: false,
                Orphan: false,
            })
            .OrderBy(i => i.CreatedAt)
            .ToList();
        if (unpaid.Count > 0)
        {
            // Only ids present in tableNumbers give names, and repeats collapse: receipts on
            // tables "a", "a" and "b", mapped to 3 and 5, give ": стол № 3, стол № 5".
            var tables = unpaid.Select(r => r.TableId is { } id && tableNumbers.TryGetValue(id, out var n) ? n : null)
                .OfType<string>().Distinct().ToList();
            // With no known table, one receipt adds no tail and several add their count, so three
            // receipts give ": чеков 3".
            var tail = tables.Count == 0
                ? unpaid.Count == 1 ? "" : $": чеков {unpaid.Count.ToString(CultureInfo.InvariantCulture)}"
                : ": " + string.Join(", ", tables.Select(n => "стол № " + n));
            // TableId is the first known table in creation order, or null when none is known.
            strips.Add(new FiscalStrip(FiscalStripKind.UnpaidReceipt, "Чек пробит, оплата не записана" + tail, "Открыть",
                Urgent: true, TableId: unpaid.Select(r => r.TableId).FirstOrDefault(t => t != null && tableNumbers.ContainsKey(t))));
        }

        // The rest needs a registrar that is set up and switched on.
        var profile = device.Profile;
        // A missing or disabled profile stops here, so at most the unpaid-receipt strip is shown.
        if (profile is null || !profile.Enabled)
            return strips;
        if (refunds is { Count: > 0 })
        {
            // Refund intents still sending or with an unknown outcome, matched to tasks by
            // ExternalId with ordinal comparison.
            var unsettled = attention.Where(i => i.Kind == "REFUND"
                    && i.State is "SENDING" or "UNKNOWN")
                .Select(i => i.ExternalId).ToHashSet(System.StringComparer.Ordinal);
            // Each refund task lands in exactly one of the two lists; TaskId is set only when its
            // list holds a single task.
            var doubtful = refunds.Where(t => unsettled.Contains(t.ExternalId)).ToList();
            var pending = refunds.Where(t => !unsettled.Contains(t.ExternalId)).ToList();
            if (doubtful.Count > 0)
                strips.Add(new FiscalStrip(FiscalStripKind.RefundUnknown,
                    $"Возврат: неизвестно, пробит ли чек — {RefundSubject(doubtful)}", "Проверить",
                    Urgent: true, TaskId: doubtful.Count == 1 ? doubtful[0].Id : null));
            // Due refunds appear only while the cashier's shift is open; refunds in doubt appear
            // regardless.
            if (pending.Count > 0 && shiftOpen)
                strips.Add(new FiscalStrip(FiscalStripKind.RefundDue,
                    pending.Count == 1 ? $"Возврат на ФР: {RefundSubject(pending)}" : $"Возвратов на ФР: {pending.Count.ToString(CultureInfo.InvariantCulture)}",
                    "Оформить", Urgent: false, TaskId: pending.Count == 1 ? pending[0].Id : null));
        }

        var fiscalShift = device.Status;
        if (fiscalShift is { ShiftOpen: true })
        {
            // A registrar's shift lasts 24 hours at most; past that, receipts fail until it is closed.
            if (fiscalShift.ShiftExpiresAtEpochSec is > 0 and var expiresAt)
            {
                var now = nowMs / 1000;
                // Device time is its clock at the last status plus the local time elapsed since
                // then, never negative. With status 120 s old and device time 1000, deviceNow is
                // 1120; expiresAt 1500 leaves 380 s, under the hour, so the soon strip follows.
                // Without StatusAtMs the elapsed time is 0; without DeviceTimeEpochSec, the
                // status's local time stands in for the device clock.
                var deviceAt = device.StatusAtMs.GetValueOrDefault(nowMs) / 1000;
                var deviceNow = fiscalShift.DeviceTimeEpochSec.GetValueOrDefault(deviceAt) + System.Math.Max(0, now - deviceAt);
                var left = expiresAt - deviceNow;
                if (left <= 0)
                    strips.Add(new FiscalStrip(FiscalStripKind.ShiftExpired,
                        "Смена ФР открыта больше 24 часов: чеки не пройдут, пока её не закроют", "Закрыть смену ФР",
                        Urgent: true));
                else if (left < ShiftSoonSec)
                {
                    // Shows local now plus the device's remaining seconds, so a skewed device
                    // clock does not shift the time: 380 s left at 14:00 local gives "14:06".
                    var at = System.TimeZoneInfo.ConvertTime(System.DateTimeOffset.FromUnixTimeSeconds(now + left), zone);
                    strips.Add(new FiscalStrip(FiscalStripKind.ShiftExpiresSoon,
                        $"Смена ФР закроется в {at.ToString("HH:mm", CultureInfo.InvariantCulture)}. Закройте и откройте её заранее", "Настройки ФР",
                        Urgent: false));
                }
            }

            // The cashier's shift is closed while the registrar's shift is still open.
            if (shiftLoaded && !shiftOpen)
                strips.Add(new FiscalStrip(FiscalStripKind.ShiftNotClosed, "Смена закрыта, а смена ФР открыта", "Закрыть смену ФР",
                    Urgent: false));

            // Only the NotAdded and Unconfirmed results add a strip; any other result adds
            // nothing.
            switch (FiscalShiftService.CashDue(attention, nowMs))
            {
                case FiscalCashDue.NotAdded d:
                    strips.Add(new FiscalStrip(FiscalStripKind.CashNotAdded,
                        $"Размен на ФР не внесён: {ShiftFiscal.Money(d.Amount)}", "Внести",
                        Urgent: false));
                    break;
                case FiscalCashDue.Unconfirmed u:
                    strips.Add(new FiscalStrip(FiscalStripKind.CashUnconfirmed,
                        $"Внесение размена {ShiftFiscal.Money(u.Amount)} на ФР не подтверждено", "Проверить",
                        Urgent: false));
                    break;
            }

            // Removals are counted from the registrar's shift opening time; the text names the
            // first unconfirmed one and counts the rest.
            var removals = FiscalShiftService.RemovalsDue(attention, nowMs,
                FiscalShiftService.ShiftOpenedAtMs(fiscalShift, device.StatusAtMs))
                .Where(r => r.Unconfirmed).ToList();
            if (removals.Count > 0)
                strips.Add(new FiscalStrip(FiscalStripKind.RemovalUnconfirmed,
                    ShiftFiscal.RemovalStripText(removals[0], removals.Count - 1), "Проверить", Urgent: false));
        }
        else if (openProblem != null && shiftOpen)
            // The registrar's shift failed to open: the first receipt will open it.
            strips.Add(new FiscalStrip(FiscalStripKind.ShiftNotOpened, "Смена ФР не открыта: её откроет первый чек",
                "Настройки ФР", Urgent: false));

        return strips;
    }

    /// <summary>What a refund is about: the order number when it has payments, else the receipt's fiscal document number.</summary>
    internal static string RefundSubject(IReadOnlyList<FiscalTaskDto> tasks)
    {
        // Several tasks give just their count, as "возвратов: 2".
        if (tasks.Count != 1)
            return "возвратов: " + tasks.Count.ToString(CultureInfo.InvariantCulture);
        var t = tasks[0];
        var number = t.Order?.Number;
        // The order number wins when the task has payments; otherwise the receipt's document
        // number, then the order number, then the bare word. Order 42 without payments and
        // document 17 give "чек № 17".
        var what = number != null && t.Payments.Count > 0
            ? "заказ № " + number.Value.ToString(CultureInfo.InvariantCulture)
            : t.Receipt.FdNumber is { } fd ? "чек № " + fd.ToString(CultureInfo.InvariantCulture)
            : number != null ? "заказ № " + number.Value.ToString(CultureInfo.InvariantCulture)
            : "чек";
        return what + " на " + ShiftFiscal.Money(t.Amount);
    }
}
