using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Ответ на оплату заказа стола. ItemsTotal — оплачено за позиции, в рублях.</summary>
public sealed record TablePayResponseDto
{
    [JsonPropertyName("order_id")]       public string OrderId { get; init; } = string.Empty;
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; init; }
    [JsonPropertyName("items_total")]    public decimal ItemsTotal { get; init; }
    [JsonPropertyName("order")]          public OrderDto? Order { get; init; }
}
