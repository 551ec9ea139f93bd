using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Текущий заказ стола; Order = null — стол свободен.</summary>
public sealed record OrderEnvelopeDto
{
    [JsonPropertyName("order")] public OrderDto? Order { get; init; }
}
