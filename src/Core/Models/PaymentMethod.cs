namespace EldeVex.Core.Models;

/// <summary>
/// Способ оплаты заказа. Совпадает со значениями в таблице payments бэкенда:
/// cash, card, transfer, qrcode и mixed.
/// </summary>
public enum PaymentMethod
{
    /// <summary>Способ не указан или не распознан — значения бэкенда показываются без перевода.</summary>
    Unknown,

    /// <summary>Наличные.</summary>
    Cash,

    /// <summary>Карта.</summary>
    Card,

    /// <summary>Перевод.</summary>
    Transfer,

    /// <summary>QR-код.</summary>
    QrCode,

    /// <summary>Смешанная оплата.</summary>
    Mixed
}

/// <summary>Перевод строк бэкенда в <see cref="PaymentMethod"/> и обратно для экрана оплаты.</summary>
public static class PaymentMethods
{
    /// <summary>Переводит строку способа оплаты с бэкенда. Незнакомое значение → <see cref="PaymentMethod.Unknown"/>.</summary>
    public static PaymentMethod Parse(string? raw) =>
        raw?.Trim().ToUpperInvariant() switch
        {
            "CASH" => PaymentMethod.Cash,
            "CARD" => PaymentMethod.Card,
            "TRANSFER" => PaymentMethod.Transfer,
            "QRCODE" or "QR_CODE" or "QR" => PaymentMethod.QrCode,
            "MIXED" => PaymentMethod.Mixed,
            _ => PaymentMethod.Unknown
        };

    /// <summary>Строка способа оплаты для JSON-тела запроса на оплату.</summary>
    public static string? ApiValue(PaymentMethod method) =>
        method switch
        {
            PaymentMethod.Cash => "cash",
            PaymentMethod.Card => "card",
            PaymentMethod.Transfer => "transfer",
            PaymentMethod.QrCode => "qrcode",
            PaymentMethod.Mixed => "mixed",
            _ => null
        };

    /// <summary>Название способа оплаты для кассира; неизвестное значение показывается как есть.</summary>
    public static string Title(string? raw)
    {
        // Parse trims and upper-cases first, so " card " and "CARD" both map to Card, and
        // "qrcode", "qr_code" and "qr" all map to QrCode. A null value also ends up as Unknown.
        var method = Parse(raw);
        // Unknown must be caught before calling Title(method), because that overload returns an
        // empty string for Unknown and would hide a value the app does not recognise. The raw
        // value is shown untrimmed, and null becomes an empty string. For example, "crypto" shows
        // as "crypto" and " Qr " shows as "QR-код".
        return method == PaymentMethod.Unknown ? raw ?? string.Empty : Title(method);
    }

    /// <summary>Название способа оплаты для кассира.</summary>
    public static string Title(PaymentMethod method) =>
        method switch
        {
            PaymentMethod.Cash => "Наличные",
            PaymentMethod.Card => "Карта",
            PaymentMethod.Transfer => "Перевод",
            PaymentMethod.QrCode => "QR-код",
            PaymentMethod.Mixed => "Смешанная",
            _ => string.Empty
        };

    /// <summary>Имя StreamGeometry-иконки для вкладки способа оплаты (ключ ресурса приложения).</summary>
    public static string IconKey(string? raw) => IconKey(Parse(raw));

    /// <summary>Имя StreamGeometry-иконки для вкладки способа оплаты (ключ ресурса приложения).</summary>
    public static string IconKey(PaymentMethod method) =>
        method switch
        {
            PaymentMethod.Cash => "IconCash",
            PaymentMethod.Transfer => "IconTransfer",
            PaymentMethod.QrCode => "IconQr",
            PaymentMethod.Mixed => "IconSplit",
            _ => "IconPayment"
        };

    /// <summary>
    /// Название статуса оплаты на экране детализации: paid / pending / refunded / failed.
    /// Незнакомое значение показывается как есть.
    /// </summary>
    public static string StatusTitle(string? raw) =>
        raw?.Trim().ToUpperInvariant() switch
        {
            "PAID" => "Оплачено",
            "PENDING" => "Ожидает",
            "REFUNDED" => "Возврат",
            "FAILED" => "Ошибка",
            _ => raw ?? string.Empty
        };

    /// <summary>True, если статус означает полностью проведённую оплату.</summary>
    public static bool IsPaid(string? raw) =>
        string.Equals(raw, "paid", StringComparison.OrdinalIgnoreCase);
}
