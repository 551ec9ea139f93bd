namespace EldeVex.Core.Printing;

/// <summary>
/// Чек текстом: команды ESC/POS и строки в кодировке принтера, собранные в одно задание.
/// </summary>
public sealed class EscPos(int lineWidth, TextEncoding encoding)
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private const byte Fs = 0x1C;

    private readonly List<byte> _bytes = new(1024);

    /// <summary>
    /// Сброс принтера (ESC @), выход из двухбайтового режима (FS .) и, если задана,
    /// кодовая таблица (ESC t n). Без таблицы — как настроено в самом принтере.
    /// </summary>
    public void Initialize()
    {
        Add(Esc, 0x40);
        Add(Fs, 0x2E);
        if (encoding.CodePage is int page and >= 0 and <= 255)
            Add(Esc, 0x74, (byte)page);
    }

    public void AlignLeft() => Add(Esc, 0x61, 0);
    public void AlignCenter() => Add(Esc, 0x61, 1);
    public void AlignRight() => Add(Esc, 0x61, 2);

    public void BoldOn() => Add(Esc, 0x45, 1);
    public void BoldOff() => Add(Esc, 0x45, 0);

    /// <summary>
    /// Крупный шрифт (GS ! 0x11): знак вдвое выше и вдвое шире, поэтому крупные строки
    /// раскладываются на половину ширины бумаги.
    /// </summary>
    public void SizeDoubleHeight() => Add(Gs, 0x21, 0x11);
    public void SizeNormal() => Add(Gs, 0x21, 0x00);

    /// <summary>Черта во всю ширину бумаги.</summary>
    public void Divider(char c) => Line(new string(c, lineWidth));

    /// <summary>
    /// Строка в две колонки на <paramref name="width"/> знаков: левая прижата влево,
    /// правая вправо. Длинная левая часть переносится, правая встаёт в её последнюю строку;
    /// не помещается и так — правая уходит отдельной строкой.
    /// </summary>
    public void TwoCols(string left, string right, int width)
    {
        var room = width - right.Length - 1;
        if (left.Length > room && room < Math.Min(8, width / 2))
        {
            foreach (var row in Wrap(left, width)) Line(row);
            Line(right.PadLeft(width));
            return;
        }

        var rows = Wrap(left, room).ToList();
        for (var i = 0; i < rows.Count - 1; i++) Line(rows[i]);
        var last = rows[^1];
        Line(last + new string(' ', width - last.Length - right.Length) + right);
    }

    /// <summary>Строка текста и перевод строки.</summary>
    public void Line(string text)
    {
        _bytes.AddRange(encoding.Charset.GetBytes(text));
        _bytes.Add((byte)'\n');
    }

    /// <summary>Импульс на денежный ящик: ESC p 0, 25 × 2 мс включения и паузы.</summary>
    public void KickCashDrawer() => Add(Esc, 0x70, 0x00, 25, 25);

    /// <summary>Прогон <paramref name="lines"/> строк (ESC d n), чтобы текст ушёл за нож, и отрезка (GS V 66 0).</summary>
    public void FeedAndCut(int lines)
    {
        Add(Esc, 0x64, (byte)Math.Clamp(lines, 0, 255));
        Add(Gs, 0x56, 0x42, 0x00);
    }

    public byte[] Build() => [.. _bytes];

    /// <summary>
    /// Переносит текст по словам в строки не длиннее <paramref name="width"/>. Слово длиннее
    /// строки режется; отступ в начале текста сохраняется. Пустой текст — одна пустая строка.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        width = Math.Max(1, width);
        var rows = new List<string>();
        foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            var indent = paragraph.Length - paragraph.TrimStart(' ').Length;
            var row = new System.Text.StringBuilder(paragraph[..Math.Min(indent, width - 1)]);
            var fresh = true;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var rest = word;
                var gap = fresh ? 0 : 1;
                if (row.Length + gap + rest.Length <= width)
                {
                    if (!fresh) row.Append(' ');
                    row.Append(rest);
                    fresh = false;
                    continue;
                }

                if (!fresh)
                {
                    rows.Add(row.ToString());
                    row.Clear();
                }
                while (rest.Length > width - row.Length)
                {
                    var cut = width - row.Length;
                    rows.Add(row.Append(rest[..cut]).ToString());
                    row.Clear();
                    rest = rest[cut..];
                }
                row.Append(rest);
                fresh = rest.Length == 0;
            }
            rows.Add(row.ToString().TrimEnd());
        }
        return rows;
    }

    private void Add(params byte[] bytes) => _bytes.AddRange(bytes);
}
