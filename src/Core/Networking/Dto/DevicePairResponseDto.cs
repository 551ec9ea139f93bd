using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ <c>POST /api/public/devices/pair</c>: ключ устройства и его привязка к заведению.
/// Без ключа или без id заведения ответ считается неполным.
/// </summary>
public sealed record DevicePairResponseDto
{
    [JsonPropertyName("api_key")] public string? ApiKey { get; init; }
    [JsonPropertyName("device")]  public PairedDevice Device { get; init; } = new();

    /// <summary>Привязанное устройство и его заведение.</summary>
    public sealed record PairedDevice
    {
        [JsonPropertyName("id")]                 public string Id { get; init; } = string.Empty;
        [JsonPropertyName("name")]               public string Name { get; init; } = string.Empty;
        [JsonPropertyName("establishment_id")]   public string EstablishmentId { get; init; } = string.Empty;
        [JsonPropertyName("establishment_name")] public string EstablishmentName { get; init; } = string.Empty;
    }
}
