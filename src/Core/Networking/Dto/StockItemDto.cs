using System.Text.Json.Serialization;
using EldeVex.Core.Utilities;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Складская позиция. Quantity — остаток в базовых единицах Unit. CostPerUnit — последняя цена
/// за базовую единицу, в копейках (0 — неизвестна). Name и Unit пишутся из формы списания.
/// </summary>
public sealed record StockItemDto
{
    [JsonPropertyName("id")]            public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")]          public string Name { get; set; } = string.Empty;
    [JsonPropertyName("unit")]          public string Unit { get; set; } = string.Empty;
    [JsonPropertyName("quantity")]      public double Quantity { get; init; }
    [JsonPropertyName("cost_per_unit")] public long CostPerUnit { get; init; }
    [JsonPropertyName("pack_label")]    public string? PackLabel { get; init; }
    [JsonPropertyName("pack_size")]     public double? PackSize { get; init; }

    /// <summary>Фасовка позиции; null — без фасовки.</summary>
    [JsonIgnore]
    public Pack? Pack => Pack.TryCreate(PackLabel, PackSize, Unit);
}
