namespace EldeVex.Core.Models;

/// <summary>Экран гостя: где касса показывает заказ покупателю.</summary>
public enum CustomerDisplayMode
{
    /// <summary>Экран гостя выключен.</summary>
    Off,

    /// <summary>Второй монитор этой кассы (по умолчанию).</summary>
    Local,

    /// <summary>Касса публикует заказ через сервер для экранов на других устройствах.</summary>
    Broadcast,

    /// <summary>Это устройство само — экран гостя другой кассы.</summary>
    Display,
}

/// <summary>Значения режима в файле настроек.</summary>
public static class CustomerDisplayModeExtensions
{
    /// <summary>Null, blank or unknown text gives the default, Local. Case and spaces are ignored.</summary>
    public static CustomerDisplayMode Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "off" => CustomerDisplayMode.Off,
        "broadcast" => CustomerDisplayMode.Broadcast,
        "display" => CustomerDisplayMode.Display,
        _ => CustomerDisplayMode.Local,
    };

    /// <summary>Parse reads every value back to the same mode.</summary>
    public static string ToSettingValue(CustomerDisplayMode mode) => mode switch
    {
        CustomerDisplayMode.Off => "off",
        CustomerDisplayMode.Broadcast => "broadcast",
        CustomerDisplayMode.Display => "display",
        _ => "local",
    };
}
