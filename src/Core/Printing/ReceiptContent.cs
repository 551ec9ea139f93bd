/*
 * Builds the byte streams sent to receipt printers: customer order receipts, kitchen and
 * kitchen-cancel tickets, a test page, a code-page diagnostic and a self-test sequence. The order,
 * kitchen and test paths first assemble a list of ReceiptLine rows (text, alignment, bold, scale,
 * dividers), wrapping long text to a character width, and then pass that list to Render. Render
 * tries a raster image when the profile asks for one. If the profile does not, or if the raster
 * step returns null, it emits ESC/POS text through EscPos. The diagnostic and self-test methods
 * write raw command bytes directly and never build a line list.
 */
using System.Globalization;
using EldeVex.Core.Formatting;

namespace EldeVex.Core.Printing;

public static class ReceiptContent
{
    /// <summary>
    /// Raster width in pixels for narrower paper; WidthPxFor picks between this and WideWidthPx.
    /// </summary>
    public const int DefaultWidthPx = 384;
    public const int WideWidthPx = 576;

    /// <summary>
    /// IsTakeaway compares this case-insensitively against both the order's Zone and its Source.
    /// </summary>
    private const string TakeawayZone = "takeaway";
    private const string TakeawayLabel = "Вынос";
    /// <summary>
    /// CodePageDiagnostic encodes this once per encoding, so every printed row carries the same
    /// visible text and rows can be compared directly.
    /// </summary>
    private const string SampleCyrillic = "АБВГДЕ абвгде";

    /// <summary>
    /// When the profile uses large font, EffectiveWidth halves the wrap width: a 32-character paper
    /// wraps at 16 and a 48-character paper at 24.
    /// </summary>
    public static byte[] Order(
        ReceiptOrder order,
        ReceiptContext ctx,
        ReceiptKind kind,
        string? paymentTitle,
        PrinterProfile profile)
    {
        // The cash drawer opens only for a completed sale, never for prechecks or cancellations,
        // and only when the profile enables it.
        bool openDrawer = profile.OpenCashDrawer && kind == ReceiptKind.Sale;
        return Render(
            OrderLines(
                order,
                ctx,
                kind,
                paymentTitle,
                EffectiveWidth(profile.PaperChars, profile.LargeFont),
                profile.LargeFont),
            profile,
            profile.LargeFont,
            openDrawer);
    }

    /// <summary>
    /// Kitchen tickets render with largeFont true and wrap at KitchenWidth whatever the profile's
    /// own LargeFont setting is, and they never open the drawer.
    /// </summary>
    public static byte[] KitchenTicket(
        ReceiptOrder order,
        string sectionTitle,
        IReadOnlyList<ReceiptItem> items,
        PrinterProfile profile)
    {
        return Render(
            KitchenLines(order, sectionTitle, items, KitchenWidth(profile.PaperChars)),
            profile,
            largeFont: true,
            openDrawer: false);
    }

    /// <summary>
    /// Follows the same width and size rules as KitchenTicket, but the items print without their
    /// comments.
    /// </summary>
    public static byte[] KitchenCancelTicket(
        ReceiptOrder order,
        string sectionTitle,
        IReadOnlyList<ReceiptItem> items,
        PrinterProfile profile)
    {
        return Render(
            KitchenCancelLines(order, sectionTitle, items, KitchenWidth(profile.PaperChars)),
            profile,
            largeFont: true,
            openDrawer: false);
    }

    public static byte[] Test(ReceiptContext ctx, PrinterProfile profile)
    {
        // Joins the profile name and address label into one string, which TestLines wraps under a
        // "Принтер:" prefix.
        var printerLabel = $"{profile.Name} · {profile.AddressLabel}";
        return Render(TestLines(ctx, printerLabel, profile), profile, profile.LargeFont, openDrawer: false);
    }

    /// <summary>
    /// Prints each requested code page as two rows. Before each row, ESC t sets the printer's
    /// character table to the page number. The sample string is then sent as CP866 bytes (row A) or
    /// Windows-1251 bytes (row B), and the legible row tells the operator which page and encoding
    /// to choose. Pages outside 0–255 are skipped because ESC t takes a single byte.
    /// </summary>
    public static byte[] CodePageDiagnostic(int lineWidth, IReadOnlyList<int> pages)
    {
        byte[] cp866 = CyrillicEncoding.Cp866.GetBytes(SampleCyrillic);
        byte[] cp1251 = CyrillicEncoding.Cp1251.GetBytes(SampleCyrillic);

        var buffer = new List<byte>(1024);

        // Writes each char as one byte; any char of 128 or above becomes '?', so the instructions
        // stay plain ASCII whichever table is active.
        void Ascii(string s)
        {
            foreach (char c in s)
            {
                buffer.Add(c < 128 ? (byte)c : (byte)'?');
            }
        }

        void Nl()
        {
            buffer.Add((byte)'\n');
        }

        // ESC @ resets the printer before anything else is written.
        buffer.AddRange(new byte[] { 0x1B, 0x40 });
        // FS . cancels Kanji mode, so the following bytes are read one byte per character.
        buffer.AddRange(new byte[] { 0x1C, 0x2E });
        Ascii("== CODE PAGE TEST ==");
        Nl();
        Ascii("Find readable line below,");
        Nl();
        Ascii("enter its number in app.");
        Nl();
        Ascii("A = PC866   B = Win1251");
        Nl();
        Ascii("must read: ABVGDE abvgde");
        Nl();
        Nl();

        foreach (int page in pages)
        {
            if (page < 0 || page > 255)
            {
                continue;
            }

            // Two-digit label: page 7 gives "p07", page 17 gives "p17".
            string label = "p" + page.ToString("D2", CultureInfo.InvariantCulture);
            // ESC t with the page as its one parameter byte selects the character table for the
            // bytes that follow.
            buffer.AddRange(new byte[] { 0x1B, 0x74, (byte)page });
            Ascii(label + " A ");
            buffer.AddRange(cp866);
            Nl();
            buffer.AddRange(new byte[] { 0x1B, 0x74, (byte)page });
            Ascii(label + " B ");
            buffer.AddRange(cp1251);
            Nl();
        }

        Nl();
        // Switches to one fixed table for the closing ASCII instructions, so they do not depend on
        // the last page tried.
        buffer.AddRange(new byte[] { 0x1B, 0x74, 17 });
        Ascii("A readable -> set PC866");
        Nl();
        Ascii("B readable -> set Win1251");
        Nl();
        // ESC d 3 feeds three lines, then GS V with function 66 cuts the paper.
        buffer.AddRange(new byte[] { 0x1B, 0x64, 3 });
        buffer.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
        return buffer.ToArray();
    }

    public static byte[] PrinterSelfTest()
    {
        // Resets with ESC @ and then sends one fixed GS ( A command, with no text and no line
        // list.
        return new byte[]
        {
            0x1B, 0x40,
            0x1D, 0x28, 0x41, 0x02, 0x00, 0x00, 0x02,
        };
    }

    /// <summary>
    /// Paper of 48 characters or more gets 576 px, and anything narrower gets 384 px.
    /// </summary>
    public static int WidthPxFor(int paperChars) =>
        paperChars >= 48 ? WideWidthPx : DefaultWidthPx;

    /// <summary>
    /// Emits rows in a fixed order: header, order number and place, date and cashier, contacts,
    /// order comment, items, discount breakdown, total, payment and footer. Each group other than
    /// the item list is separated by a divider.
    /// </summary>
    private static List<ReceiptLine> OrderLines(
        ReceiptOrder order,
        ReceiptContext ctx,
        ReceiptKind kind,
        string? paymentTitle,
        int lineWidth,
        bool largeFont)
    {
        var lines = new List<ReceiptLine>(order.Items.Count * 3 + 16);
        // With large font, both item names and the total are doubled; in normal mode only the
        // total is enlarged (1.6) and item names stay at scale 1.
        double qtyScale = largeFont ? 2 : 1;
        double totalScale = largeFont ? 2 : 1.6;

        string? establishment = NonBlank(ctx.EstablishmentName);
        if (establishment is not null)
        {
            lines.Add(new ReceiptLine
            {
                Left = establishment,
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 1.6,
            });
        }

        lines.Add(new ReceiptLine { Left = Title(kind), Align = ReceiptAlign.Center, Bold = true });
        // Takeaway orders get an extra double-size banner in addition to the Place text on the
        // order row.
        if (IsTakeaway(order))
        {
            lines.Add(new ReceiptLine
            {
                Left = TakeawayLabel.ToUpperInvariant(),
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 2,
            });
        }

        lines.Add(ReceiptLine.Divider());
        lines.Add(new ReceiptLine { Left = OrderNumber(order), Right = Place(order), Bold = true });
        // CashierLabel returns an empty string when no name is set, which leaves the right column
        // blank.
        lines.Add(new ReceiptLine { Left = DateTimeString(), Right = CashierLabel(ctx.CashierName) });
        lines.AddRange(ContactLines(order, lineWidth));

        string? comment = NonBlank(order.Comment);
        if (comment is not null)
        {
            foreach (string row in EscPos.Wrap("Комментарий: " + comment, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true });
            }
        }

        lines.Add(ReceiptLine.Divider());

        foreach (ReceiptItem item in order.Items)
        {
            foreach (string name in EscPos.Wrap(item.Name, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = name, Bold = true, Scale = qtyScale });
            }

            foreach (string mod in item.Modifiers)
            {
                foreach (string row in EscPos.Wrap("  + " + mod, lineWidth))
                {
                    lines.Add(new ReceiptLine { Left = row });
                }
            }

            string? itemComment = NonBlank(item.Comment);
            if (itemComment is not null)
            {
                foreach (string row in EscPos.Wrap("  * " + itemComment, lineWidth))
                {
                    lines.Add(new ReceiptLine { Left = row, Bold = true });
                }
            }

            // A Total of zero or less falls back to price × quantity: price 150, quantity 2 and
            // Total 0 print "300.00".
            decimal total = item.Total > 0 ? item.Total : item.Price * item.Quantity;
            int? linePercent = MenuDiscounts.LinePercent(item);
            // Gives a suffix such as " -10%" when MenuDiscounts reports a per-line percent, and an
            // empty string otherwise.
            string suffix = linePercent is int pct ? $" -{pct}%" : string.Empty;
            lines.Add(new ReceiptLine
            {
                Left = $"  {item.Quantity} x {Money(item.Price)}{suffix}",
                Right = Money(total),
                Bold = true,
            });
        }

        lines.Add(ReceiptLine.Divider());

        // Uses Subtotal when it is positive and falls back to Total otherwise; this is the base
        // for the cashier discount percent.
        decimal crossed = order.Subtotal > 0 ? order.Subtotal : order.Total;
        decimal menuSaving = MenuDiscounts.MenuSaving(order);
        // The breakdown appears only when there is a menu saving or a cashier discount. "Сумма"
        // adds the menu saving back: a subtotal of 900 with a menu saving of 100 prints 1000.00,
        // then -100.00.
        if (menuSaving > 0 || order.Discount > 0)
        {
            lines.Add(new ReceiptLine { Left = "Сумма", Right = Money(crossed + menuSaving) });
            if (menuSaving > 0)
            {
                lines.Add(new ReceiptLine { Left = "Скидка по меню", Right = "-" + Money(menuSaving) });
            }

            if (order.Discount > 0)
            {
                // Shows a percent in the label only when CashierPercent returns one; otherwise the
                // label is plain "Скидка".
                int? pct = MenuDiscounts.CashierPercent(crossed, order.Discount);
                lines.Add(new ReceiptLine
                {
                    Left = pct is int p ? $"Скидка {p}%" : "Скидка",
                    Right = "-" + Money(order.Discount),
                });
            }
        }

        lines.Add(new ReceiptLine
        {
            Left = "ИТОГО",
            Right = Money(order.Total) + " " + Formatting.Money.ReceiptSuffix(ctx.CurrencySymbol),
            Bold = true,
            Scale = totalScale,
        });

        // The payment row prints only for sales, and only when a non-blank payment title was
        // given.
        if (kind == ReceiptKind.Sale)
        {
            string? payment = NonBlank(paymentTitle);
            if (payment is not null)
            {
                lines.Add(new ReceiptLine { Left = "Оплата", Right = payment, Bold = true });
            }
        }

        lines.Add(ReceiptLine.Divider());
        lines.Add(new ReceiptLine { Left = Footer(kind), Align = ReceiptAlign.Center });

        return lines;
    }

    /// <summary>
    /// Header order is section, place, then number with time. Optional waiter, contact and
    /// order-comment blocks follow, with a divider before the contact and comment blocks. The items
    /// come last, including their comments.
    /// </summary>
    private static List<ReceiptLine> KitchenLines(
        ReceiptOrder order,
        string sectionTitle,
        IReadOnlyList<ReceiptItem> items,
        int lineWidth)
    {
        var lines = new List<ReceiptLine>(items.Count * 3 + 10)
        {
            new()
            {
                Left = sectionTitle.ToUpperInvariant(),
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 2,
            },
            ReceiptLine.Divider(),
            new()
            {
                Left = Place(order),
                Bold = true,
                Scale = 2,
            },
            new()
            {
                Left = OrderNumber(order),
                Right = TimeString(),
                Bold = true,
            },
        };

        string? waiter = NonBlank(order.WaiterName);
        if (waiter is not null)
        {
            foreach (string row in EscPos.Wrap("Официант: " + waiter, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true });
            }
        }

        // Adds the divider only when there is at least one contact row, so an order without
        // contacts gets no empty section.
        List<ReceiptLine> contact = ContactLines(order, lineWidth);
        if (contact.Count > 0)
        {
            lines.Add(ReceiptLine.Divider());
            lines.AddRange(contact);
        }

        string? comment = NonBlank(order.Comment);
        if (comment is not null)
        {
            lines.Add(ReceiptLine.Divider());
            foreach (string row in EscPos.Wrap(comment, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true });
            }
        }

        lines.Add(ReceiptLine.Divider());
        lines.AddRange(KitchenItemLines(items, lineWidth, withComments: true));
        lines.Add(ReceiptLine.Divider());

        return lines;
    }

    /// <summary>
    /// Prints a fixed banner and instruction line, then the same section, place and number fields
    /// as KitchenLines. It has no waiter, contact or comment rows, and items print without
    /// comments.
    /// </summary>
    private static List<ReceiptLine> KitchenCancelLines(
        ReceiptOrder order,
        string sectionTitle,
        IReadOnlyList<ReceiptItem> items,
        int lineWidth)
    {
        var lines = new List<ReceiptLine>(items.Count * 2 + 8)
        {
            new()
            {
                Left = "ОТМЕНА ЗАКАЗА",
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 2,
            },
            ReceiptLine.Divider(),
            new()
            {
                Left = sectionTitle.ToUpperInvariant(),
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 2,
            },
            new()
            {
                Left = Place(order),
                Bold = true,
                Scale = 2,
            },
            new()
            {
                Left = OrderNumber(order),
                Right = TimeString(),
                Bold = true,
            },
            ReceiptLine.Divider(),
            new()
            {
                Left = "Не готовить / снять с раздачи:",
                Bold = true,
            },
            ReceiptLine.Divider(),
        };

        lines.AddRange(KitchenItemLines(items, lineWidth, withComments: false));
        lines.Add(ReceiptLine.Divider());

        return lines;
    }

    /// <summary>
    /// Each item prints as "quantity × name" at scale 2, wrapped, with its modifiers in bold below.
    /// Comments follow with a "!" marker only when withComments is true.
    /// </summary>
    private static List<ReceiptLine> KitchenItemLines(
        IReadOnlyList<ReceiptItem> items,
        int lineWidth,
        bool withComments)
    {
        var lines = new List<ReceiptLine>(items.Count * 2);

        foreach (ReceiptItem item in items)
        {
            foreach (string row in EscPos.Wrap($"{item.Quantity} × {item.Name}", lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true, Scale = 2 });
            }

            foreach (string mod in item.Modifiers)
            {
                foreach (string row in EscPos.Wrap("  + " + mod, lineWidth))
                {
                    lines.Add(new ReceiptLine { Left = row, Bold = true });
                }
            }

            if (withComments)
            {
                string? itemComment = NonBlank(item.Comment);
                if (itemComment is not null)
                {
                    foreach (string row in EscPos.Wrap("  ! " + itemComment, lineWidth))
                    {
                        lines.Add(new ReceiptLine { Left = row, Bold = true });
                    }
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Wraps at the raw PaperChars rather than an effective width. Lists the printer, the output
    /// mode and fixed Cyrillic, digit and symbol samples for a visual check.
    /// </summary>
    private static List<ReceiptLine> TestLines(
        ReceiptContext ctx,
        string printerLabel,
        PrinterProfile profile)
    {
        int lineWidth = profile.PaperChars;
        var lines = new List<ReceiptLine>(20);

        string? establishment = NonBlank(ctx.EstablishmentName);
        if (establishment is not null)
        {
            lines.Add(new ReceiptLine
            {
                Left = establishment,
                Align = ReceiptAlign.Center,
                Bold = true,
                Scale = 1.6,
            });
        }

        lines.Add(new ReceiptLine { Left = "ТЕСТОВАЯ ПЕЧАТЬ", Align = ReceiptAlign.Center });
        lines.Add(ReceiptLine.Divider());
        lines.Add(new ReceiptLine { Left = "Дата", Right = DateTimeString() });
        // Prints a dash when the cashier name is null or blank.
        lines.Add(new ReceiptLine { Left = "Кассир", Right = NonBlank(ctx.CashierName) ?? "—" });

        foreach (string row in EscPos.Wrap("Принтер: " + printerLabel, lineWidth))
        {
            lines.Add(new ReceiptLine { Left = row });
        }

        // Raster mode names no encoding, while text mode appends the profile's EncodingLabel.
        string mode = profile.PrintAsImage ? "картинка (raster)" : "текст " + profile.EncodingLabel;
        foreach (string row in EscPos.Wrap($"Режим: {mode}, ширина {lineWidth}", lineWidth))
        {
            lines.Add(new ReceiptLine { Left = row });
        }

        lines.Add(ReceiptLine.Divider());

        lines.Add(new ReceiptLine { Left = "Кириллица: АБВГДЕ абвгде" });
        lines.Add(new ReceiptLine { Left = "Ёё Йй Щщ Ъъ Ыы Ээ Юю Яя" });
        lines.Add(new ReceiptLine { Left = "Цифры: 0123456789" });
        lines.Add(new ReceiptLine { Left = "Символы: №%@#*-+=/ 2 × 3 «да» — нет" });
        lines.Add(ReceiptLine.Divider());
        lines.Add(new ReceiptLine { Left = "Связь с принтером работает", Align = ReceiptAlign.Center });
        return lines;
    }

    /// <summary>
    /// The raster wrap width is halved by EffectiveWidth only when largeFont is set, and the pixel
    /// width comes from WidthPxFor. A null result from ReceiptRaster.Render falls through to text
    /// output.
    /// </summary>
    private static byte[] Render(
        List<ReceiptLine> lines,
        PrinterProfile profile,
        bool largeFont,
        bool openDrawer)
    {
        if (profile.PrintAsImage)
        {
            byte[]? image = ReceiptRaster.Render(
                lines,
                largeFont ? EffectiveWidth(profile.PaperChars, largeFont: true) : profile.PaperChars,
                WidthPxFor(profile.PaperChars),
                openDrawer);
            if (image is not null)
            {
                return image;
            }
        }

        // Text output always wraps at the full PaperChars and uses the profile's TextEncoding.
        return RenderText(lines, profile.PaperChars, profile.TextEncoding, openDrawer);
    }

    /// <summary>
    /// Every row sets its alignment, bold and size before printing and resets bold and size
    /// afterwards, so no style carries over into the next row.
    /// </summary>
    private static byte[] RenderText(
        List<ReceiptLine> lines,
        int lineWidth,
        TextEncoding encoding,
        bool openDrawer)
    {
        var esc = new EscPos(lineWidth, encoding);
        esc.Initialize();

        foreach (ReceiptLine item in lines)
        {
            // Dividers are always left-aligned dash lines, and the row's other fields are ignored.
            if (item.IsDivider)
            {
                esc.AlignLeft();
                esc.Divider('-');
                continue;
            }

            // Rows with Right text print left-aligned as two columns, whatever their Align value.
            if (item.Right is not null)
            {
                esc.AlignLeft();
                if (item.Bold)
                {
                    esc.BoldOn();
                }

                if (item.IsBig)
                {
                    esc.SizeDoubleHeight();
                }

                // Big rows lay their two columns out in half the line width, so 32 becomes 16.
                esc.TwoCols(item.Left, item.Right, item.IsBig ? lineWidth / 2 : lineWidth);
                if (item.IsBig)
                {
                    esc.SizeNormal();
                }

                if (item.Bold)
                {
                    esc.BoldOff();
                }

                continue;
            }

            // Only single-column rows honour Align; a Left alignment or any value other than
            // Center or Right aligns left.
            switch (item.Align)
            {
                case ReceiptAlign.Center:
                    esc.AlignCenter();
                    break;
                case ReceiptAlign.Right:
                    esc.AlignRight();
                    break;
                default:
                    esc.AlignLeft();
                    break;
            }

            if (item.Bold)
            {
                esc.BoldOn();
            }

            if (item.IsBig)
            {
                esc.SizeDoubleHeight();
            }

            esc.Line(item.Left);

            if (item.IsBig)
            {
                esc.SizeNormal();
            }

            if (item.Bold)
            {
                esc.BoldOff();
            }
        }

        // Resets alignment before the optional drawer kick and the final feed of three lines with
        // a cut.
        esc.AlignLeft();
        if (openDrawer)
        {
            esc.KickCashDrawer();
        }

        esc.FeedAndCut(3);
        return esc.Build();
    }

    /// <summary>
    /// Any kind other than Precheck, Sale or Cancelled falls back to the test title.
    /// </summary>
    private static string Title(ReceiptKind kind) => kind switch
    {
        ReceiptKind.Precheck => "ПРЕДЧЕК",
        ReceiptKind.Sale => "ЧЕК",
        ReceiptKind.Cancelled => "ЗАКАЗ ОТМЕНЁН",
        _ => "ТЕСТОВАЯ ПЕЧАТЬ",
    };

    private static string Footer(ReceiptKind kind) => kind switch
    {
        ReceiptKind.Precheck => "Это не фискальный чек",
        ReceiptKind.Sale => "Спасибо за визит!",
        ReceiptKind.Cancelled => "Позиции не пробиты, оплата не проводилась",
        _ => "OK",
    };

    /// <summary>
    /// A number of zero or less prints just "Заказ".
    /// </summary>
    private static string OrderNumber(ReceiptOrder order) =>
        order.Number > 0 ? $"Заказ №{order.Number}" : "Заказ";

    /// <summary>
    /// Precedence is takeaway, then a "delivery" source, then the table number, then a dash.
    /// </summary>
    private static string Place(ReceiptOrder order)
    {
        if (IsTakeaway(order))
        {
            return TakeawayLabel;
        }

        if (string.Equals(order.Source, "delivery", StringComparison.OrdinalIgnoreCase))
        {
            return "Доставка";
        }

        string? table = NonBlank(order.TableNumber);
        if (table is not null)
        {
            return "Стол " + table;
        }

        return "—";
    }

    private static bool IsTakeaway(ReceiptOrder order)
    {
        return string.Equals(order.Zone, TakeawayZone, StringComparison.OrdinalIgnoreCase)
            || string.Equals(order.Source, TakeawayZone, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the phone, then the address, each wrapped and bold; the list is empty when both are
    /// blank.
    /// </summary>
    private static List<ReceiptLine> ContactLines(ReceiptOrder order, int lineWidth)
    {
        var lines = new List<ReceiptLine>(2);

        string? phone = NonBlank(order.ClientPhone);
        if (phone is not null)
        {
            foreach (string row in EscPos.Wrap("Телефон: " + phone, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true });
            }
        }

        string? address = NonBlank(order.DeliveryAddress);
        if (address is not null)
        {
            foreach (string row in EscPos.Wrap("Адрес: " + address, lineWidth))
            {
                lines.Add(new ReceiptLine { Left = row, Bold = true });
            }
        }

        return lines;
    }

    private static string CashierLabel(string? name)
    {
        string? trimmed = NonBlank(name);
        return trimmed is null ? string.Empty : "Касса: " + trimmed;
    }

    /// <summary>
    /// Rounds half away from zero to two places and always uses a dot as the separator: 12.345
    /// gives "12.35", 2.5 gives "2.50".
    /// </summary>
    private static string Money(decimal value)
    {
        decimal rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        return rounded.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the local clock with a fixed day.month.year pattern that is independent of culture.
    /// </summary>
    private static string DateTimeString() =>
        DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    private static string TimeString() =>
        DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A double-width character takes two columns, so a double-width receipt
    /// must wrap at half the paper width or every row overflows.
    /// </summary>
    private static int EffectiveWidth(int lineWidth, bool largeFont) =>
        largeFont ? Math.Max(16, lineWidth / 2) : lineWidth;

    /// <summary>
    /// Kitchen tickets always print at double size, so the width is halved.
    /// </summary>
    private static int KitchenWidth(int lineWidth) => Math.Max(16, lineWidth / 2);

    /// <summary>
    /// Trims the value; null, empty or whitespace-only input returns null, so callers need only one
    /// null check.
    /// </summary>
    private static string? NonBlank(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
