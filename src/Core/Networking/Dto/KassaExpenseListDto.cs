using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Расходы кассы и их сумма, в копейках.</summary>
public sealed record KassaExpenseListDto
{
    [JsonPropertyName("items")] public List<KassaExpenseDto> Items { get; init; } = new();
    [JsonPropertyName("total")] public long Total { get; init; }
}
