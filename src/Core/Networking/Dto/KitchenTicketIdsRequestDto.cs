using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело подтверждения (или возврата) заданий на печать по их id.</summary>
public sealed record KitchenTicketIdsRequestDto
{
    [JsonPropertyName("ids")] public List<string> Ids { get; init; } = new();
}
