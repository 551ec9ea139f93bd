using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Частичная правка стола: меняется только то, что задано (null-поля не отправляются).
/// IsActive = false убирает стол со схемы.
/// </summary>
public sealed record UpdateTableRequestDto
{
    [JsonPropertyName("position_x")] public double? PositionX { get; init; }
    [JsonPropertyName("position_y")] public double? PositionY { get; init; }
    [JsonPropertyName("is_active")]  public bool? IsActive { get; init; }
}
