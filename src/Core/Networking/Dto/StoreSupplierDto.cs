/*
 * A short supplier entry for the store list. StoreSupplierProfileDto adds the description, terms
 * and delivery fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Поставщик в списке магазина поставщиков. MinOrderAmount — минимальный заказ, в копейках.</summary>
public sealed record StoreSupplierDto
{
    [JsonPropertyName("id")]               public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")]             public string Name { get; init; } = string.Empty;
    [JsonPropertyName("logo_url")]         public string? LogoUrl { get; init; }
    [JsonPropertyName("city")]             public string? City { get; init; }
    [JsonPropertyName("products_count")]   public int ProductsCount { get; init; }
    /// <summary>
    /// This is an int? in kopecks, where null means no minimum was given. For example, 500000
    /// stands for 5000 rubles.
    /// </summary>
    [JsonPropertyName("min_order_amount")] public int? MinOrderAmount { get; init; }
    /// <summary>
    /// Tags default to an empty list, so a missing key needs no null check.
    /// </summary>
    [JsonPropertyName("tags")]             public List<string> Tags { get; init; } = new();
}
