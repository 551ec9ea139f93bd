using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Пакет операций, накопленных без связи, для проведения на сервере по порядку.
/// </summary>
public sealed record SyncRequestDto
{
    [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; init; } = new();

    /// <summary>
    /// Операция очереди. Id — её ключ идемпотентности; Kind — вид операции; Body — её тело
    /// в том виде, в каком оно ушло бы в свой маршрут; CreatedAt — когда кассир её сделал.
    /// </summary>
    public sealed record SyncOperation
    {
        [JsonPropertyName("id")]         public string Id { get; init; } = string.Empty;
        [JsonPropertyName("kind")]       public string Kind { get; init; } = string.Empty;
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
        [JsonPropertyName("body")]       public JsonObject? Body { get; init; }
    }
}
