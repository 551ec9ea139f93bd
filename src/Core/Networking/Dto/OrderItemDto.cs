using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Позиция заказа. Price — цена за единицу, Total — сумма строки, в рублях. SectionName —
/// раздел печати; Section — прежний код раздела («kitchen», «bar»). WaiterBatchId задан у
/// позиций, которые внёс официант.
/// </summary>
public sealed record OrderItemDto
{
    [JsonPropertyName("id")]              public string Id { get; init; } = string.Empty;
    [JsonPropertyName("dish_id")]         public string? DishId { get; init; }
    [JsonPropertyName("name")]            public string Name { get; init; } = string.Empty;
    [JsonPropertyName("quantity")]        public int Quantity { get; init; }
    [JsonPropertyName("price")]           public decimal Price { get; init; }
    [JsonPropertyName("total")]           public decimal Total { get; init; }
    [JsonPropertyName("comment")]         public string? Comment { get; init; }
    [JsonPropertyName("section_name")]    public string? SectionName { get; init; }
    [JsonPropertyName("section")]         public string? Section { get; init; }
    [JsonPropertyName("waiter_batch_id")] public string? WaiterBatchId { get; init; }
    [JsonPropertyName("modifiers")]       public List<ItemModifier>? Modifiers { get; init; }

    /// <summary>Модификатор позиции; цена в рублях, null — бесплатно.</summary>
    public sealed record ItemModifier
    {
        [JsonPropertyName("id")]    public string? Id { get; init; }
        [JsonPropertyName("name")]  public string Name { get; init; } = string.Empty;
        [JsonPropertyName("price")] public decimal? Price { get; init; }
    }
}
