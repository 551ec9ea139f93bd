using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Товар поставщика. Price — за единицу Unit, в копейках. PackSize — фасовка текстом.
/// StockQty — остаток у поставщика (null — не сообщается). VatRate — НДС в процентах, 0 — без НДС.
/// </summary>
public sealed record StoreProductDto
{
    [JsonPropertyName("id")]          public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")]        public string Name { get; init; } = string.Empty;
    [JsonPropertyName("unit")]        public string Unit { get; init; } = string.Empty;
    [JsonPropertyName("price")]       public int Price { get; init; }
    [JsonPropertyName("image_url")]   public string? ImageUrl { get; init; }
    [JsonPropertyName("pack_size")]   public string? PackSize { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("stock_qty")]   public decimal? StockQty { get; init; }
    [JsonPropertyName("vat_rate")]    public int VatRate { get; init; }
}
