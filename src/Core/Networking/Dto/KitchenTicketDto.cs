using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Задание на печать от официанта. Kind — «kitchen» (бегунок на кухню), «precheck» (пречек)
/// или «payment» (чек оплаты, тогда задан PaymentMethod). Order — заказ с позициями задания.
/// </summary>
public sealed record KitchenTicketDto
{
    [JsonPropertyName("id")]             public string Id { get; init; } = string.Empty;
    [JsonPropertyName("kind")]           public string Kind { get; init; } = string.Empty;
    [JsonPropertyName("order")]          public OrderDto Order { get; init; } = new();
    [JsonPropertyName("waiter_name")]    public string? WaiterName { get; init; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; init; }
    [JsonPropertyName("created_at")]     public DateTimeOffset CreatedAt { get; init; }
}
