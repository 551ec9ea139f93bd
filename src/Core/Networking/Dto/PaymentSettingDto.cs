using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Настройка одного способа оплаты заведения. Method — API-имя («cash», «card», «transfer»,
/// «qrcode»). QrPayload — что зашить в QR для гостя (перевод, СБП), Details — реквизиты текстом.
/// </summary>
public sealed record PaymentSettingDto
{
    [JsonPropertyName("method")]     public string Method { get; init; } = string.Empty;
    [JsonPropertyName("enabled")]    public bool Enabled { get; init; }
    [JsonPropertyName("title")]      public string? Title { get; init; }
    [JsonPropertyName("qr_payload")] public string? QrPayload { get; init; }
    [JsonPropertyName("details")]    public string? Details { get; init; }
}
