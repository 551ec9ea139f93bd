namespace EldeVex.Core.Printing;

/// <summary>Событие заказа, по которому принтер печатает.</summary>
public enum PrintTrigger
{
    /// <summary>В заказ добавлены позиции.</summary>
    OnAdd,

    /// <summary>Заказ оплачен.</summary>
    OnPayment,

    /// <summary>Заказ отменён.</summary>
    OnCancel,
}
