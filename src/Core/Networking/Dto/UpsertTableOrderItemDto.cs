using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Строка отправляемого состава стола. ServerItemIds — позиции заказа на сервере, из которых
/// собрана строка (null у новой строки).
/// </summary>
public sealed record UpsertTableOrderItemDto
{
    [JsonPropertyName("dish_id")]         public string DishId { get; init; } = string.Empty;
    [JsonPropertyName("quantity")]        public int Quantity { get; init; }
    [JsonPropertyName("comment")]         public string? Comment { get; init; }
    [JsonPropertyName("modifiers")]       public List<UpsertOrderModifierDto>? Modifiers { get; init; }
    [JsonPropertyName("server_item_ids")] public List<string>? ServerItemIds { get; init; }
}
