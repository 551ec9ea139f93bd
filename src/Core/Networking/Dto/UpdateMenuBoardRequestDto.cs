/*
 * A request body whose fields are all non-nullable, so every setting is serialized on each save,
 * with defaults for those left unset.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело сохранения меню-табло (PUT); ответ — <see cref="MenuBoardDto"/>.</summary>
public sealed record UpdateMenuBoardRequestDto
{
    [JsonPropertyName("enabled")]      public bool Enabled { get; init; }
    [JsonPropertyName("title")]        public string Title { get; init; } = string.Empty;
    [JsonPropertyName("show_photos")]  public bool ShowPhotos { get; init; }
    [JsonPropertyName("show_prices")]  public bool ShowPrices { get; init; }
    /// <summary>
    /// This is the rotation interval as whole seconds. A new instance sends 0 if it is not set.
    /// </summary>
    [JsonPropertyName("rotate_sec")]   public int RotateSec { get; init; }
    /// <summary>
    /// These are the chosen category ids. An empty list is sent when none are chosen.
    /// </summary>
    [JsonPropertyName("category_ids")] public List<string> CategoryIds { get; init; } = new();
}
