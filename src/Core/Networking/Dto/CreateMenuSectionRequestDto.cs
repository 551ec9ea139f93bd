using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело создания раздела меню; ответ — <see cref="MenuSectionDto"/>.</summary>
public sealed record CreateMenuSectionRequestDto
{
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}
