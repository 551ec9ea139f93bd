using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело приёмки заказа поставщику на склад. PaymentSource — чем платили (API-имя источника).
/// AllowNegativeCash = true — провести, даже если наличных в кассе не хватает.
/// </summary>
public sealed record ReceivePurchaseOrderRequestDto
{
    [JsonPropertyName("payment_source")]      public string PaymentSource { get; init; } = string.Empty;
    [JsonPropertyName("allow_negative_cash")] public bool? AllowNegativeCash { get; init; }
}
