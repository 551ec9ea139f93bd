using System.Globalization;
using Avalonia.Data.Converters;

namespace EldeVex.DesignSystem;

/// <summary>Конвертеры чисел для привязок (в теме — ресурсы с тем же ключом).</summary>
public static class NumberConverters
{
    /// <summary>Число больше нуля → true; не число или null → false.</summary>
    public static readonly IValueConverter IsPositive = new FuncValueConverter<object?, bool>(
        static value => value is IConvertible number && number.ToDecimal(CultureInfo.InvariantCulture) > 0);
}
