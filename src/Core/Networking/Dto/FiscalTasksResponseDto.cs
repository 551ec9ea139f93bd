/*
 * Wraps the server's list of waiting fiscal tasks under the JSON key results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Фискальные задания, ждущие эту кассу.</summary>
public sealed record FiscalTasksResponseDto
{
    [JsonPropertyName("results")] public List<FiscalTaskDto> Results { get; init; } = new();
}
