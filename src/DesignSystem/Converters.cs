/*
 * Holds one shared binding converter, Rub, which formats a decimal source value as text through
 * Money.Rub.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using EldeVex.Core.Formatting;

namespace EldeVex.DesignSystem;

/// <summary>Общие конвертеры привязок.</summary>
public static class Converters
{
    public static readonly IValueConverter Rub = new FuncValueConverter<decimal, string>(
        static value => Money.Rub(value));
}
