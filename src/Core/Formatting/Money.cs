using System.Globalization;

namespace EldeVex.Core.Formatting;

/// <summary>Форматирование денег с неразрывным пробелом между разрядами.</summary>
public static class Money
{
    /// <summary>Символ валюты по умолчанию.</summary>
    public const string DefaultSymbol = "₽";

    /// <summary>Текущий символ валюты.</summary>
    public static string Symbol => _formats.Symbol;

    /// <summary>Поднимается после смены символа: суммы нужно отформатировать
    /// заново уже с новым знаком.</summary>
    public static event System.Action? SymbolChanged;

    /// <summary>Обрезает пробелы; пустой символ заменяется символом по умолчанию.</summary>
    public static string NormalizeSymbol(string? symbol)
    {
        var clean = symbol?.Trim();
        return string.IsNullOrEmpty(clean) ? DefaultSymbol : clean;
    }

    public static void SetSymbol(string? symbol)
    {
        var normalized = NormalizeSymbol(symbol);
        // Skipping an unchanged symbol keeps SymbolChanged from firing, so listeners don't
        // reformat for nothing.
        if (normalized == _formats.Symbol)
        {
            return;
        }

        // The symbol and both formats are replaced as one record, so a reader never pairs a new
        // symbol with old formats.
        _formats = CreateFormats(normalized);
        SymbolChanged?.Invoke();
    }

    /// <summary>Запись символа в чеке: для рубля — «р.», остальные валюты как есть.</summary>
    public static string ReceiptSuffix(string symbol)
    {
        var normalized = NormalizeSymbol(symbol);
        return normalized == DefaultSymbol ? "р." : normalized;
    }

    /// <summary>
    /// volatile makes a swapped record visible to other threads without a lock.
    /// </summary>
    private static volatile Formats _formats = CreateFormats(DefaultSymbol);

    private sealed record Formats(string Symbol, NumberFormatInfo Integer, NumberFormatInfo Fractional);

    private static Formats CreateFormats(string symbol) => new(
        symbol,
        CreateFormat(0, symbol),
        CreateFormat(2, symbol));

    private static NumberFormatInfo CreateFormat(int decimals, string symbol)
    {
        // Clone is required because the cached culture's NumberFormat is read-only.
        var info = (NumberFormatInfo)CultureInfo.GetCultureInfo("ru-RU").NumberFormat.Clone();
        info.CurrencySymbol = symbol;
        info.CurrencyDecimalDigits = decimals;
        info.CurrencyGroupSeparator = "\u00A0"; // non-breaking space
        info.CurrencyDecimalSeparator = ",";
        info.CurrencyPositivePattern = 3; // n $ — число, пробел, символ
        info.CurrencyNegativePattern = 8; // -n $
        return info;
    }

    /// <summary>12 430 ₽ или 32,15 ₽ — целые рубли без копеек.</summary>
    public static string Rub(decimal value)
    {
        // The field is read once so both format choices come from the same record, even if
        // SetSymbol runs meanwhile.
        var formats = _formats;
        // Whole values use 0 decimals and others use 2, so 32.1 prints as "32,10 ₽".
        var info = value == decimal.Truncate(value) ? formats.Integer : formats.Fractional;
        return value.ToString("C", info);
    }

    /// <summary>Копейки → строка. 1050 → 10,50 ₽.</summary>
    public static string RubFromKopecks(long kopecks) => Rub(kopecks / 100m);
}
