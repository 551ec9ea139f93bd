namespace EldeVex.Core.Fiscal;

/// <summary>
/// Почему ответа ФР нет. Код для журнала даёт <see cref="FiscatNoAnswerKinds.Code"/>.
/// </summary>
public enum FiscatNoAnswerKind
{
    /// <summary>Соединения нет: запрос до ФР точно не дошёл.</summary>
    Unreachable,

    /// <summary>Запрос ушёл, ответа за отведённое время нет.</summary>
    Timeout,

    /// <summary>Связь оборвалась после отправки запроса.</summary>
    Dropped,

    /// <summary>ФР занят дольше бюджета повторов.</summary>
    Busy,

    /// <summary>Ответ пришёл, но не разобран.</summary>
    BadResponse,

    /// <summary>По адресу отвечает не ФР (HTTP-код не 2xx).</summary>
    DeviceProtocolFailure,
}
