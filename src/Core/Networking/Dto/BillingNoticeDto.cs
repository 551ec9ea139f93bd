using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Уведомление об оплате подписки из конфига устройства; касса его только хранит.</summary>
public sealed record BillingNoticeDto
{
    [JsonPropertyName("level")]   public string? Level { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>Срок оплаты, ISO-дата.</summary>
    [JsonPropertyName("due_at")]  public string? DueAt { get; init; }
}
