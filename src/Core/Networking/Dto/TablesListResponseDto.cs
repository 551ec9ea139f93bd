/*
 * Wraps the table list. Results is empty, not null, when the key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Список столов заведения.</summary>
public sealed record TablesListResponseDto
{
    [JsonPropertyName("results")] public List<TableDto> Results { get; init; } = new();
}
