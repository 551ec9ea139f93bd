using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ <c>POST /api/fiscal/device/tasks/release</c>.
/// </summary>
public sealed record FiscalTaskReleaseResponseDto
{
    /// <summary>
    /// If the backend omits a key, ReleasedCount stays 0 and ReleasedIds keeps its empty initial
    /// list.
    /// </summary>
    [JsonPropertyName("releasedCount")]   public int ReleasedCount { get; init; }
    /// <summary>
    /// IDs задач которые реально были освобождены (ещё принадлежали вызывающему).
    /// </summary>
    [JsonPropertyName("releasedTaskIds")] public List<string> ReleasedIds { get; init; } = new();
    [JsonPropertyName("message")]         public string? Message { get; init; }
}
