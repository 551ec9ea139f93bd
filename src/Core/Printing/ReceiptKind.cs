namespace EldeVex.Core.Printing;

/// <summary>Что за чек печатается по заказу: от него зависят заголовок, подвал и строка оплаты.</summary>
public enum ReceiptKind
{
    /// <summary>Пречек: счёт гостю до оплаты.</summary>
    Precheck,

    /// <summary>Чек оплаченного заказа.</summary>
    Sale,

    /// <summary>Заказ отменён.</summary>
    Cancelled,
}
