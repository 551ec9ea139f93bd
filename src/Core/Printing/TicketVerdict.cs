namespace EldeVex.Core.Printing;

/// <summary>Что сделать с кухонным тикетом после того, как его листы допечатались или нет.</summary>
public enum TicketVerdict
{
    /// <summary>Ещё не всё решено — ничего не делать.</summary>
    None,

    /// <summary>Напечатан: подтвердить серверу.</summary>
    Ack,

    /// <summary>Не напечатан: вернуть серверу, чтобы взяли снова.</summary>
    Release,

    /// <summary>Печатать некуда или незачем: вернуть насовсем.</summary>
    ReleaseForGood,
}
