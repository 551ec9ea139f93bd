using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Страница ленты заказов; Count — всего заказов под фильтром.</summary>
public sealed record OrdersListResponseDto
{
    [JsonPropertyName("results")] public List<OrderDto> Results { get; init; } = new();
    [JsonPropertyName("count")]   public int Count { get; init; }
}
