using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Кассы заведения, публикующие экран гостя, — список для выбора на устройстве-экране.</summary>
public sealed record CustomerDisplaySourcesResponseDto
{
    [JsonPropertyName("results")] public List<DisplaySource> Results { get; init; } = new();

    /// <summary>Касса-источник: id устройства, имя и когда публиковала в последний раз.</summary>
    public sealed record DisplaySource
    {
        [JsonPropertyName("source")]      public string Source { get; init; } = string.Empty;
        [JsonPropertyName("source_name")] public string? SourceName { get; init; }
        [JsonPropertyName("updated_at")]  public DateTimeOffset? UpdatedAt { get; init; }
    }
}
