using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Что показывает экран гостя. Stage — «idle», «order», «paying» или «paid». Суммы — в копейках.
/// PaymentMethod — API-имя способа оплаты, QrPayload — QR для оплаты, Message — надпись гостю.
/// </summary>
public sealed record CustomerDisplayStateDto
{
    /// <summary>Экран покоя: заказа нет.</summary>
    public static CustomerDisplayStateDto Idle { get; } = new() { Stage = "idle" };

    [JsonPropertyName("stage")]          public string Stage { get; init; } = string.Empty;
    [JsonPropertyName("lines")]          public List<CustomerDisplayLineDto> Lines { get; init; } = new();
    [JsonPropertyName("subtotal")]       public long Subtotal { get; init; }
    [JsonPropertyName("discount")]       public long Discount { get; init; }
    [JsonPropertyName("total")]          public long Total { get; init; }
    [JsonPropertyName("table_name")]     public string? TableName { get; init; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; init; }
    [JsonPropertyName("qr_payload")]     public string? QrPayload { get; init; }
    [JsonPropertyName("message")]        public string? Message { get; init; }
}
