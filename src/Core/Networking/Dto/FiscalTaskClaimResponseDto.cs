using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ на захват фискальных заданий: Claimed — id, которые достались вызывающему; Tasks —
/// эти задания.
/// </summary>
public sealed record FiscalTaskClaimResponseDto
{
    [JsonPropertyName("claimed")] public List<string> Claimed { get; init; } = new();
    [JsonPropertyName("tasks")]   public List<FiscalTaskDto> Tasks { get; init; } = new();
}
