namespace EldeVex.Core.Offline;

/// <summary>Что делает операция очереди <see cref="Outbox"/>.</summary>
public enum OutboxKind
{
    /// <summary>Полный снимок заказа стола.</summary>
    UpsertOrder,

    /// <summary>Оплата, принятая без связи.</summary>
    PayOrder,

    /// <summary>Отмена заказа.</summary>
    CancelOrder,

    /// <summary>Перенос заказа на другой стол.</summary>
    MoveOrder,

    /// <summary>Новое место стола на схеме зала.</summary>
    MoveTable,
}
