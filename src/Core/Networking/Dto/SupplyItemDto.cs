using System.Text.Json.Serialization;
using EldeVex.Core.Utilities;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Позиция поставки. Quantity — в базовых единицах Unit; CostPerUnit и LineTotal — в копейках.
/// PackLabel и PackSize — фасовка («Ящик» по 12), если она есть.
/// </summary>
public sealed record SupplyItemDto
{
    [JsonPropertyName("name")]          public string Name { get; init; } = string.Empty;
    [JsonPropertyName("unit")]          public string Unit { get; init; } = string.Empty;
    [JsonPropertyName("quantity")]      public double Quantity { get; init; }
    [JsonPropertyName("cost_per_unit")] public long CostPerUnit { get; init; }
    [JsonPropertyName("line_total")]    public long LineTotal { get; init; }
    [JsonPropertyName("pack_label")]    public string? PackLabel { get; init; }
    [JsonPropertyName("pack_size")]     public double? PackSize { get; init; }

    /// <summary>Фасовка позиции; null — без фасовки.</summary>
    [JsonIgnore]
    public Pack? Pack => Pack.TryCreate(PackLabel, PackSize, Unit);
}
