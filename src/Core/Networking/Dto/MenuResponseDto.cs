using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Меню заведения целиком: категории, блюда с модификаторами и разделы печати.
/// Цены — в рублях.
/// </summary>
public sealed record MenuResponseDto
{
    [JsonPropertyName("categories")] public List<MenuCategory> Categories { get; init; } = new();
    [JsonPropertyName("dishes")]     public List<MenuDish> Dishes { get; init; } = new();
    [JsonPropertyName("sections")]   public List<MenuSectionDto> Sections { get; init; } = new();

    /// <summary>Категория меню; DiscountPercent — скидка на всю категорию.</summary>
    public sealed record MenuCategory
    {
        [JsonPropertyName("id")]               public string Id { get; init; } = string.Empty;
        [JsonPropertyName("name")]             public string Name { get; init; } = string.Empty;
        [JsonPropertyName("discount_percent")] public int DiscountPercent { get; init; }
        [JsonPropertyName("sort_order")]       public int SortOrder { get; init; }
    }

    /// <summary>
    /// Блюдо. BasePrice — цена до скидки (null без скидки). SectionName — раздел печати.
    /// VatCode и Commodity — фискальные коды блюда (null — по умолчанию заведения).
    /// </summary>
    public sealed record MenuDish
    {
        [JsonPropertyName("id")]           public string Id { get; init; } = string.Empty;
        [JsonPropertyName("category_id")]  public string CategoryId { get; init; } = string.Empty;
        [JsonPropertyName("name")]         public string Name { get; init; } = string.Empty;
        [JsonPropertyName("price")]        public decimal Price { get; init; }
        [JsonPropertyName("base_price")]   public decimal? BasePrice { get; init; }
        [JsonPropertyName("description")]  public string? Description { get; init; }
        [JsonPropertyName("weight")]       public string? Weight { get; init; }
        [JsonPropertyName("section_name")] public string? SectionName { get; init; }
        [JsonPropertyName("modifiers")]    public List<MenuModifier> Modifiers { get; init; } = new();
        [JsonPropertyName("vat_code")]     public string? VatCode { get; init; }
        [JsonPropertyName("commodity")]    public string? Commodity { get; init; }
    }

    /// <summary>Модификатор блюда (добавка) с ценой в рублях.</summary>
    public sealed record MenuModifier
    {
        [JsonPropertyName("id")]    public string Id { get; init; } = string.Empty;
        [JsonPropertyName("name")]  public string Name { get; init; } = string.Empty;
        [JsonPropertyName("price")] public decimal Price { get; init; }
    }
}
