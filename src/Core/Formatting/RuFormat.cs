using System.Globalization;

namespace EldeVex.Core.Formatting;

/// <summary>Форматирование времени, дат и денег по русской локали.</summary>
public static class RuFormat
{
    /// <summary>
    /// GetCultureInfo returns a cached read-only culture shared by all calls.
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Same output as Money.Rub, including the currently set symbol.
    /// </summary>
    public static string Money(decimal value) => Formatting.Money.Rub(value);

    /// <summary>Денежная сумма со знаком минуса для отрицательных значений.</summary>
    public static string SignedMoney(decimal value) =>
        value < 0 ? "−" + Formatting.Money.Rub(-value) : Formatting.Money.Rub(value);

    /// <summary>Время в локальной зоне: 13:40.</summary>
    public static string Time(DateTimeOffset value) => value.ToLocalTime().ToString("HH:mm", Culture);

    /// <summary>Дата и время: запись текущего года — без года («21 мая, 13:40»);
    /// другой год — с годом («21 мая 2025 г., 13:40»).</summary>
    public static string DateTime(DateTimeOffset value)
    {
        // The comparison uses the machine's current local year. The same record gains its year
        // once that year has passed.
        var local = value.ToLocalTime();
        return local.Year == System.DateTime.Now.Year
            ? local.ToString("d MMM, HH:mm", Culture)
            : local.ToString("d MMM yyyy 'г.', HH:mm", Culture);
    }

    /// <summary>Полная дата и время с годом вне зависимости от года записи:
    /// «21 мая 2026 г., 13:40».</summary>
    public static string DateTimeLong(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d MMMM yyyy 'г.', HH:mm", Culture);

    /// <summary>День без времени: «21 мая 2026 г.».</summary>
    public static string Day(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d MMMM yyyy 'г.'", Culture);
}
