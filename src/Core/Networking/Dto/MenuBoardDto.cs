using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Электронное меню-табло заведения. Url — опубликованная ссылка на табло. RotateSec — смена
/// слайдов, секунд. CategoryIds — показываемые категории (пусто — все).
/// </summary>
public sealed record MenuBoardDto
{
    [JsonPropertyName("url")]          public string? Url { get; init; }
    [JsonPropertyName("enabled")]      public bool Enabled { get; init; }
    [JsonPropertyName("title")]        public string? Title { get; init; }
    [JsonPropertyName("show_photos")]  public bool? ShowPhotos { get; init; }
    [JsonPropertyName("show_prices")]  public bool? ShowPrices { get; init; }
    [JsonPropertyName("rotate_sec")]   public int? RotateSec { get; init; }
    [JsonPropertyName("category_ids")] public List<string>? CategoryIds { get; init; }
}
