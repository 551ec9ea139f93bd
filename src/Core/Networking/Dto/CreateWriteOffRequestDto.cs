using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело списания со склада: код причины, комментарий и позиции.</summary>
public sealed record CreateWriteOffRequestDto
{
    [JsonPropertyName("reason")]  public string Reason { get; init; } = string.Empty;
    [JsonPropertyName("comment")] public string? Comment { get; init; }
    [JsonPropertyName("items")]   public List<Item> Items { get; init; } = new();

    /// <summary>Складская позиция и сколько списать, в её единицах.</summary>
    public sealed record Item
    {
        [JsonPropertyName("stock_item_id")] public string StockItemId { get; init; } = string.Empty;
        [JsonPropertyName("quantity")]      public double Quantity { get; init; }
    }
}
