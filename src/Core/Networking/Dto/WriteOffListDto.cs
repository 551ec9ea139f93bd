using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Списания и их сумма (в копейках); тот же ответ приходит после нового списания.</summary>
public sealed record WriteOffListDto
{
    [JsonPropertyName("items")]      public List<WriteOffItemDto> Items { get; init; } = new();
    [JsonPropertyName("total_cost")] public long TotalCost { get; init; }
}
