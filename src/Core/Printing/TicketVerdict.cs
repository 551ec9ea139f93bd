namespace EldeVex.Core.Printing;

/// <summary>Что делать с листом официанта, когда закончились все его задания печати.</summary>
public enum TicketVerdict
{
    /// <summary>Решения ещё нет: не все задания закончились, или лист уже не в печати.</summary>
    None,

    /// <summary>Напечатан на всех принтерах: подтвердить серверу.</summary>
    Ack,

    /// <summary>Не напечатан: вернуть серверу, чтобы забрать и напечатать снова.</summary>
    Release,

    /// <summary>Кассир снял печать: вернуть серверу и больше не забирать.</summary>
    ReleaseForGood,
}
