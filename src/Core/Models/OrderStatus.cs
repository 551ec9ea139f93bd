namespace EldeVex.Core.Models;

/// <summary>
/// Статус заказа. Фильтруемые значения совпадают с запросами в ресторан
/// (кнопки списка заказов и фильтр истории): NEW, IN_PROGRESS, READY, COMPLETED и CANCELLED.
/// </summary>
public enum OrderStatus
{
    /// <summary>Статус не распознан — значения бэкенда показываются без перевода.</summary>
    Unknown,

    /// <summary>Новый заказ.</summary>
    New,

    /// <summary>Заказ в работе.</summary>
    InProgress,

    /// <summary>Заказ готов к выдаче.</summary>
    Ready,

    /// <summary>Заказ завершён.</summary>
    Completed,

    /// <summary>Заказ отменён.</summary>
    Cancelled,

    /// <summary>Заказ оплачен.</summary>
    Paid
}

/// <summary>Перевод строк бэкенда в <see cref="OrderStatus"/> и обратно для запросов.</summary>
public static class OrderStatuses
{
    /// <summary>Порядок статусов во вкладках фильтрации.</summary>
    public static readonly OrderStatus[] Filterable =
    [
        OrderStatus.New,
        OrderStatus.InProgress,
        OrderStatus.Ready,
        OrderStatus.Completed,
        OrderStatus.Cancelled
    ];

    /// <summary>Переводит строку статуса с бэкенда. Незнакомое значение → <see cref="OrderStatus.Unknown"/>.</summary>
    public static OrderStatus Parse(string? raw) =>
        raw?.Trim().ToUpperInvariant() switch
        {
            "NEW" => OrderStatus.New,
            "IN_PROGRESS" => OrderStatus.InProgress,
            "READY" => OrderStatus.Ready,
            "COMPLETED" => OrderStatus.Completed,
            "CANCELLED" => OrderStatus.Cancelled,
            "PAID" => OrderStatus.Paid,
            _ => OrderStatus.Unknown
        };

    /// <summary>Значение статуса для параметра запроса в бэкенд.</summary>
    public static string? ApiValue(OrderStatus status) =>
        status switch
        {
            OrderStatus.New => "NEW",
            OrderStatus.InProgress => "IN_PROGRESS",
            OrderStatus.Ready => "READY",
            OrderStatus.Completed => "COMPLETED",
            OrderStatus.Cancelled => "CANCELLED",
            _ => null
        };

    /// <summary>Название вкладки списка по статусу.</summary>
    public static string FilterTitle(OrderStatus status) =>
        status switch
        {
            OrderStatus.New => "Новые",
            OrderStatus.InProgress => "В работе",
            OrderStatus.Ready => "Готовы",
            OrderStatus.Completed => "Завершены",
            OrderStatus.Cancelled => "Отменены",
            _ => "Все"
        };

    /// <summary>Название статуса на бейдже карточки заказа.</summary>
    public static string BadgeTitle(string? raw) =>
        Parse(raw) switch
        {
            OrderStatus.New => "Новый",
            OrderStatus.InProgress => "В работе",
            OrderStatus.Ready => "Готов",
            OrderStatus.Completed => "Завершён",
            OrderStatus.Cancelled => "Отменён",
            _ => raw ?? string.Empty
        };

    /// <summary>True, если статус соответствует отменённому заказу.</summary>
    public static bool IsCancelled(string? raw) => Parse(raw) == OrderStatus.Cancelled;
}
