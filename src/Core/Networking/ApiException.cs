using System.Text.Json.Nodes;

namespace EldeVex.Core.Networking;

/// <summary>
/// Неудачный запрос к серверу. <see cref="Exception.Message"/> — текст для кассира: ответ сервера
/// как есть или русское описание сбоя связи.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(ApiFailure kind, string message, int? status = null, string? code = null,
        Exception? inner = null, JsonObject? details = null)
        : base(message, inner)
    {
        Kind = kind;
        Status = status;
        Code = code;
        Details = details;
    }

    public ApiFailure Kind { get; }

    /// <summary>HTTP-код ответа; null, если ответа не было.</summary>
    public int? Status { get; }

    /// <summary>Машинный код ошибки из тела ответа (например, ORDER_COMPLETED), если сервер его дал.</summary>
    public string? Code { get; }

    /// <summary>Данные к коду из тела ответа (например, остаток и недостача наличных в кассе).</summary>
    public JsonObject? Details { get; }

    /// <summary>
    /// The server could not be reached or could not serve the request now: a retry later may
    /// succeed, so the write can wait in the outbox.
    /// </summary>
    public bool IsOutage => Kind is ApiFailure.Offline or ApiFailure.Timeout or ApiFailure.Server;

    public bool IsUnauthorized => Kind == ApiFailure.Unauthorized;

    public static ApiException Decoding(string message) => new(ApiFailure.Decoding, message);

    public static ApiException Offline(string message) => new(ApiFailure.Offline, message);
}
