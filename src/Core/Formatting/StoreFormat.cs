using EldeVex.Core.Utilities;

namespace EldeVex.Core.Formatting;

/// <summary>Форматирование серверных значений для строк и счётчиков приёмки.</summary>
public static class StoreFormat
{
    /// <summary>Штуки без лишних нулей: 3 вместо 3,0000.</summary>
    public static string Qty(decimal quantity) => PackMath.Qty((double)quantity);

    /// <summary>Кодовый срок оплаты поставки → русская подпись.</summary>
    public static string PaymentTerms(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "PREPAY" => "Предоплата",
        "ON_DELIVERY" => "Оплата при получении",
        "DEFERRED" => "Отсрочка платежа",
        _ => string.IsNullOrWhiteSpace(raw) ? "—" : raw.Trim(),
    };
}
