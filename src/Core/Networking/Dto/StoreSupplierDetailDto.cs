using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Каталог поставщика: его карточка и товары по категориям. Supplier = null — поставщик недоступен.</summary>
public sealed record StoreSupplierDetailDto
{
    [JsonPropertyName("supplier")]   public StoreSupplierProfileDto? Supplier { get; init; }
    [JsonPropertyName("categories")] public List<CatalogCategory> Categories { get; init; } = new();

    /// <summary>Категория каталога с её товарами.</summary>
    public sealed record CatalogCategory
    {
        [JsonPropertyName("id")]       public string Id { get; init; } = string.Empty;
        [JsonPropertyName("name")]     public string Name { get; init; } = string.Empty;
        [JsonPropertyName("products")] public List<StoreProductDto> Products { get; init; } = new();
    }
}
