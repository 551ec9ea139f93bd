using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело ответа сервера на 4xx/5xx. Code — машинный код («ORDER_COMPLETED», «ORDER_CHANGED»,
/// «KASSA_CASH_SHORTAGE», …), Message — текст для кассира, Details — данные к коду
/// (например, остаток и недостача наличных в кассе).
/// </summary>
public sealed record BackendErrorDto
{
    [JsonPropertyName("code")]    public string? Code { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("detail")]  public string? Detail { get; init; }
    [JsonPropertyName("details")] public JsonObject? Details { get; init; }
}
