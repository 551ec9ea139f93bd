/*
 * Builds plain-text printer lines, each at most 32 characters wide, for three documents: a
 * pre-check from an order, a paid receipt from a pay response with the order as fallback, and a
 * shift receipt from a ShiftReceiptDto. All three share TwoColRow, Divider and FormatMoney for
 * layout. The order and receipt builders also read the shared static ReceiptHeaderCache.Lines.
 * When that list is non-empty it adds the business header and selects the thank-you footer
 * variant. Some list entries contain an embedded "\n", so the number of entries can differ from
 * the number of printed rows.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Services;

/// <summary>Печать пречека/чека — аналог Android `ReceiptFormatter`.</summary>
public static class ReceiptFormatter
{
    /// <summary>
    /// Null, empty or whitespace-only text gives false. Otherwise leading whitespace is skipped and
    /// the pre-check title is compared ordinally, ignoring case.
    /// </summary>
    public static bool IsPreCheckReceipt(string? receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt))
        {
            return false;
        }

        // TrimStart + сравнение вместо ToUpperInvariant + StartsWith: избегаем двух
        // аллокаций строки на каждый документ/печать (UI-поток cashier'а).
        return receipt.AsSpan().TrimStart().StartsWith(
            "ПРЕДВАРИТЕЛЬНЫЙ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built only from the order. The sections come in this order: header, table, waiter, ID, time,
    /// title, item rows, totals, tips, signature blanks, footer.
    /// </summary>
    public static List<string> BuildPreCheckLines(OrderDto order)
    {
        var lines = new List<string>();
        AppendBusinessHeader(lines);
        if (order.TableNumber is int tableNumber)
        {
            lines.Add($"Стол #{tableNumber}");
        }

        lines.Add(string.IsNullOrWhiteSpace(order.WaiterName)
            ? "Официант —"
            : $"Официант: {order.WaiterName.Trim()}");
        // Only the first 8 characters of the order ID are printed. Shorter IDs are printed whole.
        lines.Add($"ID: {(order.Id.Length >= 8 ? order.Id[..8] : order.Id)}");
        lines.Add($"Время: {FormatOrderDateTime(order.UpdatedAt)}");
        lines.Add(Divider('-'));
        lines.Add("                   ПРЕДВАРИТЕЛЬНЫЙ ЧЕК");
        lines.Add(Divider('-'));
        lines.Add(string.Empty);

        foreach (var line in order.Lines)
        {
            // A free staff meal is charged 0 on its row. An indented second line then shows its
            // real price times the quantity.
            if (line.FreeMeal)
            {
                lines.Add(TwoColRow($"{line.Name} ×{line.Qty}", FormatMoney(0m)));
                lines.Add($"  Питание официанта — {FormatMoney(line.Price)} × {line.Qty}");
                continue;
            }

            // A raw pre-check row prints its name and SumTotal exactly as given, with no quantity
            // suffix and no parent name.
            if (line.PrecheckRaw)
            {
                lines.Add(TwoColRow(line.Name, FormatMoney(line.SumTotal)));
                continue;
            }

            // A modifier row is printed as "parent +modifier", with "?" when ParentName is null.
            if (line.ModifierAppend)
            {
                lines.Add(TwoColRow($"{line.ParentName ?? "?"} +{line.Name}", FormatMoney(line.SumTotal)));
                continue;
            }

            // The "×N" suffix is added only for quantities above 1. A non-blank parent name goes
            // in parentheses after the item name.
            var qtyStr = line.Qty > 1 ? $" ×{line.Qty}" : string.Empty;
            var displayName = string.IsNullOrWhiteSpace(line.ParentName)
                ? line.Name
                : $"{line.Name} ({line.ParentName})";
            lines.Add(TwoColRow($"{displayName}{qtyStr}", FormatMoney(line.SumTotal)));
        }

        lines.Add(Divider('-'));
        lines.Add(TwoColRow("Позиции:", FormatMoney(order.ItemsTotal)));

        // The tips block appears only for a positive TipsAmount. The with-tips total is ItemsTotal
        // plus TipsAmount.
        if (order.TipsAmount > 0m)
        {
            var tipLabel = $"Чаевые ({order.TipsChannel ?? string.Empty})".Trim();
            lines.Add(TwoColRow(tipLabel, FormatMoney(order.TipsAmount)));
            lines.Add(TwoColRow("ИТОГО с чаевыми:", FormatMoney(order.ItemsTotal + order.TipsAmount)));

            // The target row needs both a non-blank label and a kind other than Unspecified. Any
            // kind other than StaffCollective prints the second scope text.
            if (!string.IsNullOrWhiteSpace(order.TipsTargetLabel) &&
                order.TipsTargetKind != TipTargetKind.Unspecified)
            {
                var scope = order.TipsTargetKind == TipTargetKind.StaffCollective
                    ? "на коллектив"
                    : "подсотрудник";
                lines.Add(TwoColRow($"↳ {scope}:", order.TipsTargetLabel!));
            }
        }

        lines.Add(Divider('-'));
        lines.Add(string.Empty);
        lines.Add("Официант: ____________________");
        lines.Add("Сумма к оплате: ________ сом");
        AppendFooterLines(lines);
        return lines;
    }

    /// <summary>
    /// Prefers values from payResult.CheckDocument, falling back to the order. Item rows come from
    /// the check document only when it has at least one line.
    /// </summary>
    public static List<string> BuildReceiptLines(TablePayResponseDto payResult, OrderDto order)
    {
        var lines = new List<string>();
        var checkDoc = payResult.CheckDocument;
        var localLines = checkDoc?.Lines is { Count: > 0 } ? checkDoc.Lines : order.Lines;

        AppendBusinessHeader(lines);

        // The check document's table number wins. The order's number is used only when the check
        // document is null or has no table number.
        if (checkDoc is not null && checkDoc.TableNumber.HasValue)
        {
            lines.Add($"Стол #{checkDoc.TableNumber.Value}");
        }
        else if (order.TableNumber is int orderTableNumber)
        {
            lines.Add($"Стол #{orderTableNumber}");
        }

        // The ?? operator falls back only on null. An empty but non-null waiter name from the
        // check document is still used and prints the dash form.
        var waiterLabel = checkDoc?.WaiterName ?? order.WaiterName;
        lines.Add(string.IsNullOrWhiteSpace(waiterLabel)
            ? "Официант —"
            : $"Официант: {waiterLabel.Trim()}");

        lines.Add($"Чек: {payResult.OrderId}");
        lines.Add($"Время: {FormatOrderDateTime(order.UpdatedAt)}");
        lines.Add(Divider('-'));
        lines.Add("                       ЧЕК");
        lines.Add(Divider('-'));
        lines.Add(string.Empty);

        // Discount rows exist when any raw pre-check row is printed or any printed line has a
        // positive LineDiscountPercent. Free meals are skipped entirely, so they never set this.
        var hasDiscountRows = false;
        foreach (var line in localLines)
        {
            if (line.FreeMeal)
            {
                continue;
            }

            if (line.PrecheckRaw)
            {
                hasDiscountRows = true;
                lines.Add(TwoColRow(line.Name, FormatMoney(line.SumTotal)));
                continue;
            }

            var qtyStr = line.Qty > 1 ? $" ×{line.Qty}" : string.Empty;
            var displayName = string.IsNullOrWhiteSpace(line.ParentName)
                ? line.Name
                : $"{line.Name} ({line.ParentName})";
            hasDiscountRows |= line.LineDiscountPercent > 0;
            lines.Add(TwoColRow($"{displayName}{qtyStr}", FormatMoney(line.SumTotal)));
        }

        lines.Add(Divider('-'));
        // The total row has an empty left column, and its entry also carries a '=' divider after a
        // newline.
        lines.Add(TwoColRow(string.Empty, FormatMoney(payResult.ItemsTotal), bottomDivider: true));

        var paymentLabel = checkDoc?.PaymentMethod ?? payResult.PaymentMethod;
        // A payment method of "unknown" is printed the same way as a missing one.
        lines.Add(string.IsNullOrWhiteSpace(paymentLabel) || paymentLabel == "unknown"
            ? "Оплата —"
            : $"Оплата: {paymentLabel.Trim()}");

        if (hasDiscountRows)
        {
            // Example: Subtotal 1000 and ItemsTotal 900 give a discount of 100. With no check
            // document, subtotal is 0 and the difference is negative, so the block is skipped
            // unless subtotal or discount is positive.
            var subtotal = checkDoc?.Subtotal ?? 0m;
            var discountedSum = payResult.ItemsTotal;
            var discountTotal = subtotal - discountedSum;
            if (subtotal > 0m || discountTotal > 0m)
            {
                // A single entry holds a '=' divider, a newline and the subtotal row.
                lines.Add(Divider('=') + "\n" + TwoColRow("Сумма (без скидки):", FormatMoney(subtotal)));
                lines.Add(TwoColRow("Скидка:", $"−{FormatMoney(discountTotal)}"));
                lines.Add(TwoColRow("К оплате:", FormatMoney(discountedSum), bottomDivider: true));
            }
        }

        // The collected amount prefers the check document's CheckSum and otherwise uses the pay
        // response's ItemsTotal.
        var printedAmount = checkDoc?.CheckSum ?? payResult.ItemsTotal;
        lines.Add($"Собрано: {FormatMoney(printedAmount)}");

        // Tips are read only from the check document. Without one, no tips block is printed, even
        // if the order carries tips.
        var tipsAmount = checkDoc?.TipsAmount ?? 0m;
        if (tipsAmount > 0m)
        {
            var channel = checkDoc?.TipsChannel ?? order.TipsChannel ?? string.Empty;
            var tipLabel = $"Чаевые ({channel})".Trim();
            lines.Add(TwoColRow(tipLabel, FormatMoney(tipsAmount)));
            lines.Add(TwoColRow("ИТОГО с чаевыми:", FormatMoney((checkDoc?.ItemsTotal ?? payResult.ItemsTotal) + tipsAmount)));
            // The channel falls back from the check document to the order to an empty string, so
            // this row can have an empty right column.
            lines.Add(TwoColRow("↳ канал:", channel));

            var targetKind = checkDoc?.TipsTargetKind ?? order.TipsTargetKind;
            var targetLabel = checkDoc?.TipsTargetLabel ?? order.TipsTargetLabel;
            if (!string.IsNullOrWhiteSpace(targetLabel) && targetKind != TipTargetKind.Unspecified)
            {
                var scope = targetKind == TipTargetKind.StaffCollective ? "на коллектив" : "подсотрудник";
                lines.Add(TwoColRow($"↳ {scope}:", targetLabel));
            }
        }

        AppendFooterLines(lines);
        return lines;
    }

    /// <summary>
    /// The shift receipt uses neither ReceiptHeaderCache nor AppendFooterLines. Its title, header
    /// and footer come from the DTO, and blank header or footer lines are dropped.
    /// </summary>
    public static List<string> BuildShiftReceiptLines(ShiftReceiptDto data)
    {
        var lines = new List<string>();
        var opened = ParseDate(data.OpenedAt);

        lines.Add(data.ReceiptTitle);
        if (data.HeaderLines is { Count: > 0 })
        {
            foreach (var headerLine in data.HeaderLines)
            {
                if (!string.IsNullOrWhiteSpace(headerLine))
                {
                    lines.Add(headerLine.Trim());
                }
            }
        }

        // A parseable OpenedAt prints as "dd.MM.yyyy HH:mm". Otherwise the raw trimmed text is
        // printed.
        lines.Add(opened?.ToString("dd.MM.yyyy HH:mm") ?? data.OpenedAt.Trim());
        // Without a waiter name, the shift ID is printed in its place.
        lines.Add(string.IsNullOrWhiteSpace(data.WaiterName)
            ? $"Официант ID: {data.ShiftId.Trim()}"
            : $"Официант: {data.WaiterName.Trim()}");
        lines.Add($"Смена: {data.ShiftId.Trim()}");
        lines.Add(Divider());
        lines.Add(TwoColRow("Позиций продано:", FormatMoney(data.Subtotal)));
        lines.Add(TwoColRow("Скидка:", $"-{FormatMoney(data.DiscountTotal)}"));
        lines.Add(Divider());
        lines.Add(TwoColRow("К сдаче:", FormatMoney(data.OrderTotal)));

        if (data.FooterLines is { Count: > 0 } footerLines)
        {
            foreach (var footerLine in footerLines)
            {
                if (!string.IsNullOrWhiteSpace(footerLine))
                {
                    lines.Add(footerLine.Trim());
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// The single width used by every row and divider.
    /// </summary>
    private const int PrintWidthChars = 32;

    /// <summary>
    /// Example: left "Скидка:" (7 chars) and right "10,00 сом" (9 chars) get 32−7−9 = 16 spaces
    /// between them. When the two lengths reach 32 or more, they are joined by one space and the
    /// row exceeds the width.
    /// </summary>
    internal static string TwoColRow(string left, string right, bool bottomDivider = false)
    {
        var l = left.TrimEnd();
        var r = right.TrimStart();
        var row = l.Length + r.Length >= PrintWidthChars
            ? $"{l} {r}"
            : l + new string(' ', PrintWidthChars - l.Length - r.Length) + r;
        // With bottomDivider set, the returned string holds two printed rows separated by "\n".
        return bottomDivider ? row + "\n" + Divider('=') : row;
    }

    internal static string Divider(char c = '-') => new(c, PrintWidthChars);

    /// <summary>Юр-шапка ресторана (org_profile + Банк). Источник — <see cref="ReceiptHeaderCache"/>.</summary>
    private static void AppendBusinessHeader(List<string> lines)
    {
        // An empty cache adds no header lines. AppendFooterLines checks the same list, so header
        // presence and footer variant stay in step.
        if (ReceiptHeaderCache.Lines.Count == 0)
        {
            return;
        }

        foreach (var line in ReceiptHeaderCache.Lines)
        {
            lines.Add(line);
        }
    }

    /// <summary><c>toFixed(2).replace('.', ',') + ' сом'</c> — тот же текст на пречеке и чеке.</summary>
    private static string FormatMoney(decimal value)
    {
        // Example: 1234.5 becomes "1234.50" under invariant culture, then "1234,50 сом".
        var s = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        return s + " сом";
    }

    private static string FormatOrderDateTime(long ms)
    {
        // The value is Unix epoch milliseconds, converted to the machine's local time zone before
        // formatting.
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return dt.ToString("dd.MM.yyyy, HH:mm");
    }

    private static void AppendFooterLines(List<string> lines)
    {
        // The footer variant depends on whether the header cache has lines. Both variants start
        // with a '-' divider.
        if (ReceiptHeaderCache.Lines.Count > 0)
        {
            lines.Add(Divider());
            lines.Add("                    СПАСИБО ЗА ЗАКАЗ!");
            lines.Add(Divider('='));
            return;
        }

        lines.Add(Divider());
        lines.Add("               Спасибо за посещение!");
        lines.Add("-                        galvitec.io/");
    }

    private static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Uses DateTimeOffset.TryParse without an explicit culture. A parse failure yields null,
        // and the caller then prints the raw text.
        return DateTimeOffset.TryParse(value.Trim(), out var parsed) ? parsed : null;
    }
}
