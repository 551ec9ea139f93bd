using Avalonia.Data.Converters;
using Avalonia.Media;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Orders;

public static class OrdersFormat
{
    /// <summary>Ключ иконки → геометрия из библиотеки иконок.</summary>
    public static readonly IValueConverter IconByKey =
        new FuncValueConverter<string?, Geometry?>(key => string.IsNullOrEmpty(key) ? null : IconLibrary.Get(key));

    /// <summary>
    /// Истина, если первые два значения — строки и они совпадают (например, id строки и id показанного заказа).
    /// </summary>
    public static readonly IMultiValueConverter IsShown = new FuncMultiValueConverter<object, bool>(values =>
    {
        using var iterator = values.GetEnumerator();
        // Fewer than two values, or a non-string among the first two (null included), gives false.
        // Any values after the second are ignored.
        if (!iterator.MoveNext() || iterator.Current is not string current)
        {
            return false;
        }

        if (!iterator.MoveNext() || iterator.Current is not string shown)
        {
            return false;
        }

        // The comparison is ordinal and case-sensitive.
        return string.Equals(current, shown, System.StringComparison.Ordinal);
    });
}
