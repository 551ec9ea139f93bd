using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело публикации экрана гостя с кассы. Source — id устройства-кассы, SourceName — её имя
/// в списке источников на устройстве-экране.
/// </summary>
public sealed record PublishDisplayStateRequestDto
{
    [JsonPropertyName("source")]      public string? Source { get; init; }
    [JsonPropertyName("source_name")] public string SourceName { get; init; } = string.Empty;
    [JsonPropertyName("state")]       public CustomerDisplayStateDto State { get; init; } = CustomerDisplayStateDto.Idle;
}
