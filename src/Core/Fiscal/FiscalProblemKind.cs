namespace EldeVex.Core.Fiscal;

/// <summary>Вид беды, остановившей чек продажи: от него зависит, что предложить кассиру.</summary>
public enum FiscalProblemKind
{
    /// <summary>ФР недоступен или не настроен; повтор может помочь.</summary>
    Unavailable,

    /// <summary>Ответа не было, пробит ли чек — неизвестно.</summary>
    Unknown,

    /// <summary>Журнал кассы не записался на диск; на ФР ничего не ушло.</summary>
    Journal,

    /// <summary>Нет бумаги или открыта крышка.</summary>
    Paper,

    /// <summary>Смена ФР открыта дольше 24 часов.</summary>
    ShiftTooLong,

    /// <summary>ФР отклонил сам чек.</summary>
    Rejected,
}
