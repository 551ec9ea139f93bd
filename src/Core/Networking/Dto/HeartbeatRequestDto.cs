using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Периодический сигнал «касса на связи»: версия программы и сколько операций ещё ждут
/// отправки в очереди (из них Failed — отвергнутые сервером).
/// </summary>
public sealed record HeartbeatRequestDto
{
    [JsonPropertyName("app_version")] public string? AppVersion { get; init; }
    [JsonPropertyName("pending")]     public int Pending { get; init; }
    [JsonPropertyName("failed")]      public int Failed { get; init; }
}
