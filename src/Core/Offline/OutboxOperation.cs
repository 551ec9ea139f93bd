using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Offline;

/// <summary>
/// Одна запись, сделанная без связи. <see cref="Id"/> уходит на сервер ключом идемпотентности:
/// повтор после обрыва несёт тот же ключ, и сервер не применит запись дважды.
/// </summary>
public sealed class OutboxOperation
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public OutboxKind Kind { get; init; }
    /// <summary>Строка для кассира: стол, позиции, сумма.</summary>
    public string Title { get; init; } = string.Empty;
    public decimal? Amount { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    public string? TableId { get; init; }
    public string? TableKey { get; init; }
    public string? TargetTableId { get; init; }
    public string? TargetTableKey { get; init; }
    /// <summary>Локальный id заказа (его ClientRequestId).</summary>
    public string? OrderClientRequestId { get; init; }
    /// <summary>Id заказа на сервере; у заказа, созданного без связи, он появляется, когда дойдёт его снимок.</summary>
    public string? OrderServerId { get; set; }

    public UpsertTableOrderRequestDto? Upsert { get; init; }
    /// <summary>Тело оплаты (<see cref="OutboxKind.PayOrder"/>).</summary>
    public PayOrderRequestDto? Pay { get; init; }
    /// <summary>Изменения позиций, с которыми заказ отменяется (<see cref="OutboxKind.CancelOrder"/>).</summary>
    public List<ItemChangeDto>? Changes { get; init; }
    public double MoveX { get; init; }
    public double MoveY { get; init; }

    /// <summary>Последняя ошибка отправки: сбой связи или отказ сервера.</summary>
    public string? LastError { get; set; }

    /// <summary>Отправляется прямо сейчас. Не сохраняется: после перезапуска операция просто ждёт.</summary>
    [JsonIgnore] public bool InFlight { get; set; }

    [JsonIgnore]
    public string KindTitle => Kind switch
    {
        OutboxKind.UpsertOrder => "Заказ",
        OutboxKind.PayOrder => "Оплата",
        OutboxKind.CancelOrder => "Отмена заказа",
        OutboxKind.MoveOrder => "Перенос заказа",
        OutboxKind.MoveTable => "Место стола",
        _ => "Операция",
    };
}
