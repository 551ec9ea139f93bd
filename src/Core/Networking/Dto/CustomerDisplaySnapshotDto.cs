using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Последнее опубликованное состояние экрана гостя одной кассы — то, что читает удалённый экран.
/// State = null — касса ещё ничего не публиковала.
/// </summary>
public sealed record CustomerDisplaySnapshotDto
{
    [JsonPropertyName("source")]      public string Source { get; init; } = string.Empty;
    [JsonPropertyName("source_name")] public string? SourceName { get; init; }
    [JsonPropertyName("state")]       public CustomerDisplayStateDto? State { get; init; }
    [JsonPropertyName("updated_at")]  public DateTimeOffset? UpdatedAt { get; init; }
}
