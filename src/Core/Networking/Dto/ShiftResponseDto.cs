using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Ответ на открытие (POST) и закрытие (PATCH) смены.</summary>
public sealed record ShiftResponseDto
{
    [JsonPropertyName("shift")] public ShiftDto? Shift { get; init; }
}
