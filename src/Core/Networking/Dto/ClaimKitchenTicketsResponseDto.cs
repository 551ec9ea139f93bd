using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ на захват: Claimed — id, которые достались этой кассе; Tickets — эти задания.
/// </summary>
public sealed record ClaimKitchenTicketsResponseDto
{
    [JsonPropertyName("claimed")] public List<string> Claimed { get; init; } = new();
    [JsonPropertyName("tickets")] public List<KitchenTicketDto> Tickets { get; init; } = new();
}
