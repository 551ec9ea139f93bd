using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Раздел меню для печати (кухня, бар, …). IsCustom — раздел заведён кассой, а не встроенный.
/// </summary>
public sealed record MenuSectionDto
{
    [JsonPropertyName("id")]        public string Id { get; init; } = string.Empty;
    [JsonPropertyName("title")]     public string Title { get; init; } = string.Empty;
    [JsonPropertyName("is_custom")] public bool IsCustom { get; init; }
}
