/*
 * The full supplier card, read as the Supplier of StoreSupplierDetailDto.
 */
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Карточка поставщика. Суммы — в копейках. PaymentTerms — «PREPAY», «ON_DELIVERY» или
/// «DEFERRED».
/// </summary>
public sealed record StoreSupplierProfileDto
{
    [JsonPropertyName("id")]                 public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")]               public string Name { get; init; } = string.Empty;
    [JsonPropertyName("logo_url")]           public string? LogoUrl { get; init; }
    [JsonPropertyName("city")]               public string? City { get; init; }
    [JsonPropertyName("description")]        public string? Description { get; init; }
    /// <summary>
    /// This is kept as a raw string, so values other than the three listed pass through unchanged.
    /// Callers must compare the text.
    /// </summary>
    [JsonPropertyName("payment_terms")]      public string? PaymentTerms { get; init; }
    [JsonPropertyName("delivery_schedule")]  public string? DeliverySchedule { get; init; }
    /// <summary>
    /// Like FreeDeliveryFrom, this is an int? in kopecks where null means no threshold was set. For
    /// example, 300000 is 3000 rubles.
    /// </summary>
    [JsonPropertyName("min_order_amount")]   public int? MinOrderAmount { get; init; }
    [JsonPropertyName("free_delivery_from")] public int? FreeDeliveryFrom { get; init; }
}
