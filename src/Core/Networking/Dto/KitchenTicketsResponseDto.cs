/*
 * Wraps the list of print tickets waiting for the till under the JSON key results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Задания на печать, ждущие кассу.</summary>
public sealed record KitchenTicketsResponseDto
{
    [JsonPropertyName("results")] public List<KitchenTicketDto> Results { get; init; } = new();
}
