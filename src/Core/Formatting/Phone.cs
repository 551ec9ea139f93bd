using System.Text;

namespace EldeVex.Core.Formatting;

/// <summary>
/// Маска номера России: +7 ХХХ ХХХ-ХХ-ХХ. Префикс «+7 » постоянный,
/// 10 цифр абонента — переменная часть.
/// </summary>
public static class Phone
{
    private const string Prefix = "+7 ";
    private const int SubscriberLength = 10;

    /// <summary>Raw-строка любого происхождения → номер в маске
    /// («+7 ХХХ ХХХ-ХХ-ХХ»). Неполный номер форматируется частично.</summary>
    public static string FormatRu(string? input)
    {
        var subscriber = Subscriber(input);
        // The capacity covers the prefix, ten digits, one space and two dashes.
        var sb = new StringBuilder(Prefix, Prefix.Length + SubscriberLength + 3);
        for (var index = 0; index < subscriber.Length; index++)
        {
            // Separators go before digits 4, 7 and 9. A short number stops mid-mask: "91234" gives
            // "+7 912 34".
            if (index == 3)
            {
                sb.Append(' ');
            }
            else if (index == 6 || index == 8)
            {
                sb.Append('-');
            }

            sb.Append(subscriber[index]);
        }

        return sb.ToString();
    }

    /// <summary>Каноничное «+7XXXXXXXXXX» при полном номере, «» при всём остальном.</summary>
    public static string Normalized(string? input)
    {
        var subscriber = Subscriber(input);
        // Anything short of ten digits gives an empty string and is never padded.
        return subscriber.Length == SubscriberLength ? "+7" + subscriber : string.Empty;
    }

    /// <summary>Raw-строка любого происхождения → до 10 цифр абонента без кода
    /// страны. Ведущая 7 или 8 считается кодом страны и отбрасывается.</summary>
    private static string Subscriber(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            if (char.IsAsciiDigit(ch))
            {
                sb.Append(ch);
            }
        }

        // Any leading 7 or 8 is taken as the country code, even in a ten-digit input. So
        // "8161234567" loses its 8 and is left with nine digits.
        var offset = sb.Length > 0 && sb[0] is '7' or '8' ? 1 : 0;
        // Digits past the tenth subscriber digit are dropped.
        var length = Math.Min(sb.Length - offset, SubscriberLength);
        return length > 0 ? sb.ToString(offset, length) : string.Empty;
    }
}
