using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Модификатор позиции в отправляемом составе стола; Id = null у модификатора без id.</summary>
public sealed record UpsertOrderModifierDto
{
    [JsonPropertyName("id")]    public string? Id { get; init; }
    [JsonPropertyName("name")]  public string Name { get; init; } = string.Empty;
    [JsonPropertyName("price")] public decimal? Price { get; init; }
}
