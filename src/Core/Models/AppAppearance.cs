using Avalonia.Styling;

namespace EldeVex.Core.Models;

/// <summary>Оформление кассы: как в ОС, светлое или тёмное.</summary>
public enum AppAppearance
{
    /// <summary>Следовать теме ОС.</summary>
    System,

    Light,

    Dark,
}

/// <summary>Перевод настройки в тему Avalonia и обратно из файла настроек.</summary>
public static class AppAppearanceExtensions
{
    /// <summary>
    /// Reads the value AppSettings saves with ToString, ignoring case and spaces. Null, blank or
    /// unknown text follows the OS.
    /// </summary>
    public static AppAppearance Parse(string? raw)
        => Enum.TryParse<AppAppearance>(raw?.Trim(), ignoreCase: true, out var value)
           && Enum.IsDefined(value)
            ? value
            : AppAppearance.System;

    public static ThemeVariant ToThemeVariant(this AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => ThemeVariant.Light,
        AppAppearance.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };

    /// <summary>Короткое имя для плитки в настройках.</summary>
    public static string ShortTitle(this AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => "Светлое",
        AppAppearance.Dark => "Тёмное",
        _ => "Как в системе",
    };
}
