using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело <c>POST /api/public/devices/pair</c>: одноразовый код и имя кассы.</summary>
public sealed record DevicePairRequestDto
{
    [JsonPropertyName("code")]        public string Code { get; init; } = string.Empty;
    [JsonPropertyName("device_name")] public string DeviceName { get; init; } = string.Empty;
}
