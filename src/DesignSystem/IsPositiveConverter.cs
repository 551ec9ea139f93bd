using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace EldeVex.DesignSystem;

/// <summary>
/// Число больше нуля → true; ноль, отрицательное, не число или null → false. В теме — ресурс
/// <c>IsPositive</c>.
/// </summary>
public sealed class IsPositiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            int n => n > 0,
            long n => n > 0,
            decimal n => n > 0,
            double n => n > 0,
            float n => n > 0,
            _ => false,
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
