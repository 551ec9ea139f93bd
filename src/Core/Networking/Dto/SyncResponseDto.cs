using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Исход каждой операции пакета, в том же порядке.</summary>
public sealed record SyncResponseDto
{
    [JsonPropertyName("results")] public List<SyncResult> Results { get; init; } = new();

    /// <summary>
    /// Исход операции Id: Status — «applied» или «rejected» (тогда Error — почему).
    /// Order — заказ после операции, если она его меняла.
    /// </summary>
    public sealed record SyncResult
    {
        [JsonPropertyName("id")]     public string Id { get; init; } = string.Empty;
        [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
        [JsonPropertyName("error")]  public BackendErrorDto? Error { get; init; }
        [JsonPropertyName("order")]  public OrderDto? Order { get; init; }
    }
}
