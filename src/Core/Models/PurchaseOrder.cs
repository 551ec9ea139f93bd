using System;

namespace EldeVex.Core.Models;

/// <summary>
/// Статус входящей заявки на закупку. Соответствует строковым значениям бэкенда,
/// нормализованным в верхний регистр.
/// </summary>
public enum PurchaseOrderStatus
{
    /// <summary>Новая заявка — ресторан только что отправил её.</summary>
    New,

    /// <summary>Заявка подтверждена поставщиком.</summary>
    Confirmed,

    /// <summary>Заявка отклонена поставщиком.</summary>
    Rejected,

    /// <summary>Заявка отгружена.</summary>
    Shipped,

    /// <summary>Товар доставлен — заявка исполнена.</summary>
    Delivered,

    /// <summary>Заявка отменена.</summary>
    Cancelled,

    /// <summary>Статус вне ожидаемого набора — UI показывает сырое значение.</summary>
    Unknown
}

/// <summary>
/// Парсинг и форматирование статусов заявок на закупку.
/// </summary>
public static class PurchaseOrderStatuses
{
    /// <summary>Распознаёт статус по сырой строке бэкенда.</summary>
    public static PurchaseOrderStatus Parse(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "NEW" => PurchaseOrderStatus.New,
        "CONFIRMED" => PurchaseOrderStatus.Confirmed,
        "REJECTED" => PurchaseOrderStatus.Rejected,
        "SHIPPED" => PurchaseOrderStatus.Shipped,
        "DELIVERED" => PurchaseOrderStatus.Delivered,
        "CANCELLED" => PurchaseOrderStatus.Cancelled,
        _ => PurchaseOrderStatus.Unknown
    };

    /// <summary>Русский заголовок статуса для UI.</summary>
    public static string Title(this PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.New => "Новый",
        PurchaseOrderStatus.Confirmed => "Подтверждён",
        PurchaseOrderStatus.Rejected => "Отклонён",
        PurchaseOrderStatus.Shipped => "Отгружен",
        PurchaseOrderStatus.Delivered => "Принят",
        PurchaseOrderStatus.Cancelled => "Отменён",
        _ => "Статус неизвестен"
    };

    /// <summary>
    /// Локализованный заголовок статуса.
    /// Для незнакомого значения показывает сырую строку, а для пустой — заглушку «Статус неизвестен».
    /// </summary>
    public static string TitleOrRaw(string? raw)
    {
        // Parse trims and upper-cases the value, so "shipped" and " SHIPPED " both resolve to
        // Shipped. Null resolves to Unknown.
        var status = Parse(raw);
        // Unknown is excluded here because its Title() is the fixed placeholder, which would
        // replace a real but unrecognised backend value.
        if (status != PurchaseOrderStatus.Unknown)
        {
            return status.Title();
        }

        // Null, empty and whitespace-only values get the placeholder. Any other value is shown
        // trimmed, so "  on_hold " displays as "on_hold".
        return !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : "Статус неизвестен";
    }

    /// <summary>True, если статус позволяет принять товар.</summary>
    public static bool IsReceivable(this PurchaseOrderStatus status) =>
        status is PurchaseOrderStatus.Shipped
            or PurchaseOrderStatus.Delivered;

    /// <summary>True, если статус позволяет отменить заявку.</summary>
    public static bool IsCancellable(this PurchaseOrderStatus status) =>
        status is PurchaseOrderStatus.New;

    /// <summary>Класс стиля бейджа статуса.</summary>
    public static string BadgeClass(this PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.New => "stNew",
        PurchaseOrderStatus.Confirmed => "stConfirmed",
        PurchaseOrderStatus.Shipped => "stShipped",
        PurchaseOrderStatus.Delivered => "stDelivered",
        PurchaseOrderStatus.Rejected or PurchaseOrderStatus.Cancelled => "stFailed",
        _ => string.Empty
    };
}
