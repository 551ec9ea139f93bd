using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Builder of an income or revert-income receipt payload for the fiscal adapter.
/// All prices, sums and VAT amounts are in minor units (kopecks).
/// </summary>
public static class FiscalReceiptBuilder
{
    /// <summary>Receipt kind (spec <c>ReceiptKind</c>).</summary>
    public const string Income = "INCOME";

    /// <summary>Revert receipt kind (spec <c>ReceiptKind</c>).</summary>
    public const string RevertIncome = "REVERT_INCOME";

    /// <summary>Payment method: fully by cash (spec <c>PaymentMethod</c>).</summary>
    public const string MethodCash = "cash";

    /// <summary>Payment method: partly by cash (spec <c>PaymentMethod</c>).</summary>
    public const string MethodMixed = "mixed";

    /// <summary>Maximum name length in bytes (spec <c>ProductItem.name</c>).</summary>
    public const int NameMaxBytes = 128;

    /// <summary>Maximum line length in a <c>customMessage</c> line.</summary>
    public const int MessageLineChars = 46;

    /// <summary>Fallback item name for an empty or whitespace-only menu name.</summary>
    public const string FallbackName = "Позиция";

    // Cash drawer pulse parameters.
    private const int DrawerOnTimeout = 500;
    private const int DrawerOffTimeout = 100;
    private const int DrawerOnQuantity = 1;

    /// <summary>Build outcome; the caller distinguishes three empty/broken scenarios.</summary>
    public static FiscalReceiptOutcome Build(
        FiscalReceiptInput input,
        IReadOnlyList<FiscalVatRate> vatRates)
    {
        var lines = new List<FiscalReceiptLine>();
        long subtotal = 0;
        foreach (var line in input.Lines)
        {
            // Lines with no quantity or no total are left out of the subtotal and out of the
            // discount split.
            if (line.Quantity <= 0 || line.Total <= 0)
            {
                continue;
            }

            lines.Add(line);
            subtotal += line.Total;
        }

        // Receipt amount — the final payable; the discount is distributed proportionally
        // among items by their share of subtotal with the distribution of remainders:
        // the sum of item amounts is equal to the payable amount.
        long payable = input.Payable;
        // A receipt with nothing to sell, or nothing to pay, is reported as ZeroTotal rather than
        // built.
        if (subtotal <= 0 || payable <= 0)
        {
            return new FiscalReceiptOutcome.ZeroTotal();
        }

        var shares = new List<Share>(lines.Count);
        long remainder = payable;
        for (var i = 0; i < lines.Count; i++)
        {
            // Largest-remainder split: each line gets floor(Total × payable / subtotal) and keeps
            // the remainder for the next step. For example, totals 100 and 200 with payable 250
            // give 83 (rest 100) and 166 (rest 200), which leaves 1 kopeck undistributed. Total ×
            // payable must fit in a long.
            var raw = lines[i].Total * payable;
            var share = new Share(i, lines[i], raw / subtotal, raw % subtotal);
            shares.Add(share);
            remainder -= share.Sum;
        }

        // The leftover is always smaller than the number of shares with Rest > 0, so each of them
        // gets at most one kopeck. The largest Rest goes first, and ties go to the earlier line,
        // so the result is the same on every run. In the example above, the second line becomes
        // 167 and the shares add up to 250.
        foreach (var share in shares.OrderByDescending(s => s.Rest).ThenBy(s => s.Index))
        {
            if (remainder <= 0)
            {
                break;
            }

            if (share.Rest > 0)
            {
                share.Sum++;
                remainder--;
            }
        }

        // Item: the share sum is divided into unit prices sum/qty with remainder,
        // so that Quantity × Price adds up to the share. Items with the same name, price,
        // commodity and VAT code are united.
        var positions = new List<Position>();
        void Push(FiscalReceiptLine line, long price, long quantity)
        {
            if (price <= 0 || quantity <= 0)
            {
                return;
            }

            var name = ProductName(line.Name, line.Modifiers);
            var commodity = line.Commodity ?? input.DefaultCommodity;
            var vatCode = line.VatCode ?? input.DefaultVatCode;
            // A line can merge with an earlier line or with its own other price half. This happens
            // only when name, price, commodity and VAT code are all equal. Quantity then
            // accumulates and Sum follows it.
            var existing = positions.Find(p => p.Name == name && p.Price == price
                && p.Commodity == commodity && p.VatCode == vatCode);
            if (existing != null)
            {
                existing.Quantity += quantity;
            }
            else
            {
                positions.Add(new Position(name, price, quantity, commodity, vatCode));
            }
        }

        foreach (var share in shares)
        {
            if (share.Sum <= 0)
            {
                continue;
            }

            var qty = share.Line.Quantity;
            // Splits a share into whole-kopeck unit prices. For example, 250 over 3 pieces gives
            // unit 83 and extra 1, so the item is 1 × 84 plus 2 × 83 = 250.
            var unit = share.Sum / qty;
            var extra = share.Sum % qty;
            // When extra is 0, Push drops this call, so a line yields one or two positions.
            Push(share.Line, unit + 1, extra); // +1 копейка to extra portions
            Push(share.Line, unit, qty - extra);
        }

        if (positions.Count == 0)
        {
            return new FiscalReceiptOutcome.ZeroTotal();
        }

        long receiptSum = 0;
        foreach (var position in positions)
        {
            receiptSum += position.Sum;
        }

        // VAT codes in order of occurrence; VAT is computed using the formula sum × rateBp / (10000 + rateBp)
        // (half up) over all items of this code.
        var codes = new List<string>();
        foreach (var position in positions)
        {
            if (!codes.Contains(position.VatCode))
            {
                codes.Add(position.VatCode);
            }
        }

        var taxes = new List<(string code, long sum)>(codes.Count);
        foreach (var code in codes)
        {
            // The first rate entry whose code matches and whose window covers the date wins, so
            // the order of vatRates matters. A single unmatched code stops the whole receipt.
            var rate = VatRateBp(code, input.LocalDate, vatRates);
            if (rate == null)
            {
                // No VAT rate for this code is valid on the local date.
                return new FiscalReceiptOutcome.NoVatRate(code);
            }

            long codeSum = 0;
            foreach (var position in positions)
            {
                if (position.VatCode == code)
                {
                    codeSum += position.Sum;
                }
            }

            // The rate is basis points of a VAT-inclusive sum. For example, 12000 at 2000 bp gives
            // 12000 × 2000 / 12000 = 2000. RoundHalfUpDiv computes (2a + b) / (2b), so a = 5, b =
            // 2 gives 3. It rounds half up only for a ≥ 0 and b > 0.
            taxes.Add((code, RoundHalfUpDiv(codeSum * rate.Value, 10_000 + rate.Value)));
        }

        // Cash part: mixed — cash part clamped within [0, receiptSum];
        // cash — all; otherwise zero.
        long cash = input.Method switch
        {
            MethodCash => receiptSum,
            MethodMixed => Math.Clamp(input.CashPart, 0, receiptSum),
            _ => 0,
        };
        // Сдача equals received − cash when more was received for income, 0 otherwise.
        long change = input.OperationType == Income
            && cash > 0
            && input.Received is { } recv
            && recv > cash
            ? recv - cash
            : 0;

        // Non-fiscal CustomMessage: order number and place, waiter, discount and receipt footer.
        var message = CustomMessage(input, subtotal);

        var products = new JsonArray();
        foreach (var position in positions)
        {
            var product = new JsonObject
            {
                ["name"] = position.Name,
                ["price"] = position.Price,
                ["quantity"] = position.Quantity,
                ["commodity"] = position.Commodity,
                ["vatCode"] = position.VatCode,
                ["sum"] = position.Sum,
            };
            products.Add(product);
        }

        var payload = new JsonObject
        {
            ["formCode"] = FiscatMethod.Receipt.FormCode,
            ["externalId"] = input.ExternalId,
            ["shouldPrintSlip"] = true,
            ["operationType"] = input.OperationType,
            ["taxType"] = input.TaxType,
            ["products"] = products,
            ["receiptSum"] = receiptSum,
            ["receiptCash"] = cash,
            ["receiptNonCash"] = receiptSum - cash,
        };
        if (change > 0)
        {
            payload["cashChangeAmount"] = change; // Change to give back
        }

        var taxArray = new JsonArray();
        foreach (var (code, sum) in taxes)
        {
            var tax = new JsonObject
            {
                ["vatCode"] = code,
                ["vatSum"] = sum,
            };
            taxArray.Add(tax);
        }

        payload["taxes"] = new JsonObject { ["vats"] = taxArray };
        if (message.Length > 0)
        {
            payload["customMessage"] = message;
        }

        // Cash drawer — optional feature; included only when there is actual cash.
        if (input.DrawerOnFr && cash > 0)
        {
            payload["openDrawer"] = DrawerPulse();
        }

        // Fingerprint of the receipt content; externalId is intentionally excluded.
        var culture = CultureInfo.InvariantCulture;
        var fingerprint = new StringBuilder();
        // Positions and taxes keep their order of occurrence, so the same content always yields
        // the same string.
        fingerprint.Append(culture, $"{input.OperationType}|{input.TaxType}|{receiptSum}");
        foreach (var position in positions)
        {
            fingerprint.Append(culture, $"|{position.Name}~{position.Price}~{position.Quantity}~{position.Commodity}~{position.VatCode}");
        }
        foreach (var (code, sum) in taxes)
        {
            fingerprint.Append(culture, $"|{code}={sum}");
        }

        return new FiscalReceiptOutcome.Receipt(payload, receiptSum, change, fingerprint.ToString());
    }

    /// <summary>
    /// Single drawer pulse (OnTimeout 500, OffTimeout 100, one pulse).
    /// </summary>
    internal static JsonObject DrawerPulse()
        => new()
        {
            ["onTimeout"] = DrawerOnTimeout,
            ["offTimeout"] = DrawerOffTimeout,
            ["onQuantity"] = DrawerOnQuantity,
        };

    /// <summary>Converts an amount to minor units (rounded half away from zero).</summary>
    public static long Minor(decimal amount)
        => decimal.ToInt64(decimal.Round(amount, 2, MidpointRounding.AwayFromZero) * 100);

    /// <summary>Integer division half up: b != 0.</summary>
    internal static long RoundHalfUpDiv(long a, long b) => (2 * a + b) / (2 * b);

    /// <summary>
    /// Product name for <c>ProductItem.name</c>: control characters replaced with spaces, empty
    /// → "Позиция"; modifiers are appended as the suffix "(m1, m2)"; the result is truncated
    /// to 128 UTF-8 bytes.
    /// </summary>
    internal static string ProductName(string name, IReadOnlyList<string> modifiers)
    {
        var title = Clean(name);
        if (title.Length == 0)
        {
            title = FallbackName;
        }

        var mods = modifiers.Select(Clean).Where(mod => mod.Length > 0).ToList();
        // Truncation happens after the modifier suffix is added, so a long name can lose part or
        // all of its modifiers.
        return FiscatProtocol.TruncateUtf8(
            mods.Count == 0 ? title : title + " (" + string.Join(", ", mods) + ")",
            NameMaxBytes);
    }

    /// <summary>
    /// Soft wrap of a long CustomMessage line by width: break between words;
    /// a word longer than the width is cut at the width without splitting a UTF-16 surrogate pair.
    /// </summary>
    internal static List<string> WrapLine(string line, int width = MessageLineChars)
    {
        var lines = new List<string>();
        var rest = line;
        while (rest.Length > width)
        {
            // The search starts at index width, so a space exactly at the width still yields a
            // first line of at most width chars. A result of 0 means there is only a leading
            // space, which is handled as a hard cut.
            var breakAt = rest.LastIndexOf(' ', width);
            if (breakAt <= 0)
            {
                // If the last char kept would be a high surrogate, the cut moves one earlier so
                // the pair stays on the next line.
                var cut = char.IsHighSurrogate(rest[width - 1]) ? width - 1 : width;
                lines.Add(rest[..cut]);
                rest = rest[cut..];
            }
            else
            {
                // Trimming both sides removes a run of spaces around the break, so neither line
                // starts or ends with one.
                lines.Add(StripSpaces(rest[..breakAt]));
                rest = StripSpaces(rest[(breakAt + 1)..]);
            }
        }

        if (rest.Length > 0)
        {
            lines.Add(rest);
        }

        return lines;
    }

    /// <summary>
    /// Non-fiscal text <c>CustomMessage</c>: order number and place, waiter, discount
    /// (difference between subtotal and the payable amount) and receipt footer lines.
    /// Lines are wrapped to the print width and joined with <c>\n</c>; empty string means no message.
    /// </summary>
    internal static string CustomMessage(FiscalReceiptInput input, long subtotal)
    {
        var culture = CultureInfo.InvariantCulture;
        var parts = new List<string>();
        var refers = new List<string>();
        if (input.OrderNumber is { } number)
        {
            refers.Add("Заказ № " + number.ToString(culture));
        }

        var place = Clean(input.Place);
        if (place.Length > 0)
        {
            refers.Add(place);
        }

        if (refers.Count > 0)
        {
            parts.Add(string.Join(" · ", refers));
        }

        var waiter = Clean(input.Waiter);
        if (waiter.Length > 0)
        {
            parts.Add("Официант: " + waiter);
        }

        // Discount is printed only when there is a discount percent and the payable is below subtotal.
        var discount = subtotal - input.Payable;
        // The discount is subtotal minus payable, where subtotal counts only the kept lines. A
        // payable above subtotal prints nothing here.
        if (discount > 0 && input.DiscountPercent > 0)
        {
            parts.Add("Скидка " + input.DiscountPercent.ToString(culture) + "%: -" + MoneyText(discount));
        }

        // Receipt footer lines; empty lines are skipped.
        foreach (var footer in input.ReceiptFooter.Split('\n'))
        {
            // Footers are split on '\n' before cleaning, so a '\r' from CRLF becomes a space and
            // is trimmed away.
            var line = Clean(footer);
            if (line.Length > 0)
            {
                parts.Add(line);
            }
        }

        var lines = new List<string>();
        foreach (var part in parts)
        {
            lines.AddRange(WrapLine(part));
        }

        return string.Join("\n", lines);
    }

    // Money text: rubles and two-digit kopecks separated by a dot.
    private static string MoneyText(long minor)
    {
        var culture = CultureInfo.InvariantCulture;
        // This expects a non-negative amount, and the only caller passes discount > 0. For
        // example, 12345 gives "123.45" and 5 gives "0.05".
        return (minor / 100).ToString(culture) + "." + (minor % 100).ToString(culture).PadLeft(2, '0');
    }

    // Trims only spaces.
    private static string StripSpaces(string value) => value.Trim(' ');

    // Replaces control characters with spaces and trims spaces.
    private static string Clean(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Chars below U+0020 and DEL (U+007F) become spaces, so tabs and line breaks inside a
            // name or footer line never reach the printer.
            sb.Append(ch < ' ' || ch == '\x7f' ? ' ' : ch);
        }

        return StripSpaces(sb.ToString());
    }

    private static long? VatRateBp(string code, string localDate, IReadOnlyList<FiscalVatRate> rates)
    {
        foreach (var rate in rates)
        {
            if (rate.Code != code)
            {
                continue;
            }

            // From and Until are inclusive bounds compared as ordinal strings. They and localDate
            // must therefore share one fixed-width, zero-padded date format.
            if (rate.From != null && string.CompareOrdinal(rate.From, localDate) > 0)
            {
                continue;
            }

            if (rate.Until != null && string.CompareOrdinal(localDate, rate.Until) > 0)
            {
                continue;
            }

            return rate.RateBp;
        }

        return null;
    }

    /// <summary>Product position.</summary>
    private sealed class Position(string name, long price, long quantity, string commodity, string vatCode)
    {
        public string Name { get; } = name;

        public long Price { get; } = price;

        public long Quantity { get; set; } = quantity;

        public string Commodity { get; } = commodity;

        public string VatCode { get; } = vatCode;

        /// <summary>
        /// This is computed from the current Quantity, so it reflects any merges.
        /// </summary>
        public long Sum => Price * Quantity;
    }

    /// <summary>The item's pro rata share during discount distribution with the remainder distribution.</summary>
    private sealed class Share(int index, FiscalReceiptLine line, long sum, long rest)
    {
        public int Index { get; } = index;

        public FiscalReceiptLine Line { get; } = line;

        public long Sum { get; set; } = sum;

        public long Rest { get; } = rest;
    }
}
