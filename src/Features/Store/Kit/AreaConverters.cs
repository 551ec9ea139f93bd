/*
 * Provides a markup converter that turns an icon key into a geometry from IconLibrary.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Media;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Store.Kit;

/// <summary>Конвертеры для разметки: ключ иконки → геометрия.</summary>
public static class AreaConverters
{
    /// <summary>
    /// Null or empty keys return null without querying the library.
    /// </summary>
    public static readonly IValueConverter IconKey =
        new FuncValueConverter<string?, Geometry?>(static key =>
            string.IsNullOrEmpty(key) ? null : IconLibrary.Get(key));
}
