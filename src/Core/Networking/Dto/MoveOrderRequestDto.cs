using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело переноса заказа на другой стол; ответ — заказ на новом столе.</summary>
public sealed record MoveOrderRequestDto
{
    [JsonPropertyName("target_table_id")] public string TargetTableId { get; init; } = string.Empty;
}
