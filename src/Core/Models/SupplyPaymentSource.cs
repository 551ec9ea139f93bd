namespace EldeVex.Core.Models;

/// <summary>
/// Где проведена оплата накладной из поставки (PAYMENT_SOURCE).
/// </summary>
public enum SupplyPaymentSource
{
    /// <summary>Оплаты нет — только товар.</summary>
    None,

    /// <summary>Наличные из кассы: наличное движение по смене.</summary>
    KassaCash,

    /// <summary>Безналичный перевод из кассы.</summary>
    KassaTransfer,

    /// <summary>Заплатили вне учёта: движение кассы не создаётся.</summary>
    External,
}

/// <summary>
/// Parse and ApiValue round-trip every member: None maps to "NONE", which Parse reads back through
/// its default arm.
/// </summary>
public static class SupplyPaymentSources
{
    /// <summary>Варианты, доступные в диалоге оплаты.</summary>
    public static readonly SupplyPaymentSource[] Selectable =
    [
        SupplyPaymentSource.None,
        SupplyPaymentSource.KassaCash,
        SupplyPaymentSource.External,
    ];

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, blank or unknown codes become None, so an
    /// unrecognised server value shows as no payment.
    /// </summary>
    public static SupplyPaymentSource Parse(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "KASSA_CASH" => SupplyPaymentSource.KassaCash,
        "KASSA_TRANSFER" => SupplyPaymentSource.KassaTransfer,
        "EXTERNAL" => SupplyPaymentSource.External,
        _ => SupplyPaymentSource.None,
    };

    public static string ApiValue(this SupplyPaymentSource source) => source switch
    {
        SupplyPaymentSource.KassaCash => "KASSA_CASH",
        SupplyPaymentSource.KassaTransfer => "KASSA_TRANSFER",
        SupplyPaymentSource.External => "EXTERNAL",
        _ => "NONE",
    };

    /// <summary>
    /// KassaTransfer is not in Selectable but still gets labels, because Parse can yield it from
    /// server data.
    /// </summary>
    public static string Title(this SupplyPaymentSource source) => source switch
    {
        SupplyPaymentSource.KassaCash => "Наличные из кассы",
        SupplyPaymentSource.KassaTransfer => "Перевод из кассы",
        SupplyPaymentSource.External => "Внешняя оплата",
        _ => "Без оплаты",
    };

    public static string ShortTitle(this SupplyPaymentSource source) => source switch
    {
        SupplyPaymentSource.KassaCash => "Из кассы",
        SupplyPaymentSource.KassaTransfer => "Переводом",
        SupplyPaymentSource.External => "Внешняя",
        _ => "Без оплаты",
    };

    /// <summary>Ключ кисти ярлыка: движение по кассе — тревожный цвет.</summary>
    public static string TintKey(this SupplyPaymentSource source) => source switch
    {
        SupplyPaymentSource.KassaCash or SupplyPaymentSource.KassaTransfer => "Orange",
        SupplyPaymentSource.External => "Info",
        _ => "InkMuted",
    };

    /// <summary>Нужна открытая смена: и наличные, и перевод двигают счёт кассы.</summary>
    public static bool NeedsOpenShift(this SupplyPaymentSource source) =>
        source is SupplyPaymentSource.KassaCash or SupplyPaymentSource.KassaTransfer;
}
