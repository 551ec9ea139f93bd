using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Одна правка количества блюда на столе: было FromQty, стало ToQty. ChangeId — id правки,
/// по нему сервер не применяет её дважды. UnitPrice — в рублях. ServerItemIds — позиции
/// заказа на сервере, которых правка касается.
/// </summary>
public sealed record ItemChangeDto
{
    [JsonPropertyName("change_id")]       public string ChangeId { get; init; } = string.Empty;
    [JsonPropertyName("dish_id")]         public string DishId { get; init; } = string.Empty;
    [JsonPropertyName("name")]            public string Name { get; init; } = string.Empty;
    [JsonPropertyName("from_qty")]        public int FromQty { get; init; }
    [JsonPropertyName("to_qty")]          public int ToQty { get; init; }
    [JsonPropertyName("unit_price")]      public decimal UnitPrice { get; init; }
    [JsonPropertyName("server_item_ids")] public List<string>? ServerItemIds { get; init; }
}
