/*
 * Record read from the stock_item object of a write-off; each field stays an empty string when its
 * key is missing from the JSON.
 */
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Складская позиция, которую списали: id, название и единица.</summary>
public sealed record WriteOffStockRef
{
    [JsonPropertyName("id")]   public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("unit")] public string Unit { get; init; } = string.Empty;
}
