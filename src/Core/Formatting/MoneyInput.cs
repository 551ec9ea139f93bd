/*
 * Keeps a money input string in one canonical shape: digits, at most one comma and up to two
 * decimals. Sanitize produces that shape from any typed text, and Parse reads it as a decimal.
 * Format turns a decimal back into it. Display only adds non-breaking group spaces for showing,
 * and Parse strips them again.
 */
using System.Globalization;
using System.Text;

namespace EldeVex.Core.Formatting;

/// <summary>
/// Денежная строка ввода в рублях с копейками.
/// Внутри — только цифры и одна запятая (десятичный разделитель), до двух знаков
/// после неё. Отображение добавляет разделитель тысяч. Считается рублями.
/// </summary>
public static class MoneyInput
{
    private const char Separator = ',';
    /// <summary>
    /// Display inserts it and Parse removes it, so displayed text still parses.
    /// </summary>
    public const char Group = '\u00A0';
    private const int MaxDecimals = 2;

    /// <summary>Прогоняет произвольный ввод в каноничный вид рублей с копейками.</summary>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(raw.Length);
        var hasSeparator = false;
        var decimals = 0;
        // Extra decimals are dropped, not rounded: "12.345" becomes "12,34".
        foreach (var ch in raw)
        {
            if (ch is >= '0' and <= '9')
            {
                if (hasSeparator)
                {
                    if (decimals >= MaxDecimals)
                    {
                        continue;
                    }

                    decimals++;
                }

                sb.Append(ch);
                continue;
            }

            // ',' and '.' both count, but only the first, and only after a digit, so ",5" gives
            // "5" and "1,2,3" gives "1,23". Signs, letters and spaces are dropped, so the result
            // is never negative.
            if ((ch == Separator || ch == '.') && !hasSeparator && sb.Length > 0)
            {
                hasSeparator = true;
                sb.Append(Separator);
            }
        }

        return sb.ToString();
    }

    /// <summary>Канонично введённая сумма в рублях («120,50» → 120.50).</summary>
    public static decimal Parse(string sanitized)
    {
        if (string.IsNullOrEmpty(sanitized))
        {
            return 0m;
        }

        // AllowDecimalPoint admits no sign or whitespace, and a failed parse returns 0 like empty
        // input.
        return decimal.TryParse(
            sanitized.Replace(Group.ToString(), string.Empty).Replace(Separator, '.'),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : 0m;
    }

    /// <summary>Рубли в строку ввода (120.50 → «120,5»; 120 → «120»; 0 → «»).</summary>
    public static string Format(decimal value) =>
        value == 0m ? string.Empty :
        (value == decimal.Truncate(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture))
        .Replace('.', Separator);

    /// <summary>Добавляет к целой части разделитель тысяч.</summary>
    public static string Display(string sanitized)
    {
        if (string.IsNullOrEmpty(sanitized))
        {
            return string.Empty;
        }

        var comma = sanitized.IndexOf(Separator);
        var whole = comma < 0 ? sanitized : sanitized[..comma];
        // Non-digit text in the whole part is returned unchanged, without grouping.
        if (whole.Length <= 3 || whole.Any(ch => ch is < '0' or > '9'))
        {
            return sanitized;
        }

        var sb = new StringBuilder(sanitized.Length + whole.Length / 3);
        for (var i = 0; i < whole.Length; i++)
        {
            // A space goes before each digit whose remaining count is a multiple of three:
            // "1234567,5" becomes "1 234 567,5".
            if (i > 0 && (whole.Length - i) % 3 == 0)
            {
                sb.Append(Group);
            }

            sb.Append(whole[i]);
        }
        if (comma >= 0)
        {
            sb.Append(sanitized, comma, sanitized.Length - comma);
        }
        return sb.ToString();
    }
}
