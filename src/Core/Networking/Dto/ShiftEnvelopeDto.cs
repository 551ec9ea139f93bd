using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ <c>GET /api/cashier/kassa/shift/</c>: открытая смена, а если её нет — последняя
/// закрытая; Shift = null — смен ещё не было.
/// </summary>
public sealed record ShiftEnvelopeDto
{
    [JsonPropertyName("shift")] public ShiftDto? Shift { get; init; }
}
