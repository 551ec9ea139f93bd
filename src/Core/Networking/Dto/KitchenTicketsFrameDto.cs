using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Кадр realtime-сокета. Type — что случилось: «tickets» (новые задания на печать, в Tickets),
/// «order.*», «shift.*», «fiscal.tasks». TableId и Source — чей стол и какое устройство
/// изменило данные, если известно.
/// </summary>
public sealed record KitchenTicketsFrameDto
{
    [JsonPropertyName("type")]     public string Type { get; init; } = string.Empty;
    [JsonPropertyName("table_id")] public string? TableId { get; init; }
    [JsonPropertyName("source")]   public string? Source { get; init; }
    [JsonPropertyName("tickets")]  public List<KitchenTicketDto>? Tickets { get; init; }
}
