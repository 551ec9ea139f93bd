/*
 * Wraps the purchase order list. Results is empty, not null, when the key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Заказы заведения поставщикам, новые сверху.</summary>
public sealed record PurchaseOrdersResponseDto
{
    [JsonPropertyName("results")] public List<PurchaseOrderDto> Results { get; init; } = new();
}
