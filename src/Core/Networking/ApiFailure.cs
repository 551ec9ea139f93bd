namespace EldeVex.Core.Networking;

/// <summary>Почему запрос к серверу не удался (<see cref="ApiException.Kind"/>).</summary>
public enum ApiFailure
{
    /// <summary>Сервер недостижим: нет сети, DNS, отказ соединения или адрес не задан.</summary>
    Offline,

    /// <summary>Сервер не ответил вовремя.</summary>
    Timeout,

    /// <summary>Сервер ответил 5xx — он не в состоянии выполнить запрос сейчас.</summary>
    Server,

    /// <summary>Ключ устройства отвергнут (401).</summary>
    Unauthorized,

    /// <summary>Сервер отклонил запрос (прочие 4xx) — повтор того же запроса не поможет.</summary>
    Rejected,

    /// <summary>Ответ пришёл, но его не удалось разобрать.</summary>
    Decoding,
}
