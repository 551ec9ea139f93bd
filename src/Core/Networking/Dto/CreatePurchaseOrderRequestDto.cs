/*
 * JSON body for ordering from one supplier: the supplier id, the product lines with their
 * quantities, and an optional comment, phone and delivery address.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело оформления заказа у одного поставщика; ответ — <see cref="PurchaseOrderDto"/>.</summary>
public sealed record CreatePurchaseOrderRequestDto
{
    [JsonPropertyName("supplier_id")]      public string SupplierId { get; init; } = string.Empty;
    /// <summary>
    /// Items starts as an empty list, so a body built without lines serializes as an empty array,
    /// not null.
    /// </summary>
    [JsonPropertyName("items")]            public List<Item> Items { get; init; } = new();
    [JsonPropertyName("comment")]          public string? Comment { get; init; }
    [JsonPropertyName("contact_phone")]    public string? ContactPhone { get; init; }
    [JsonPropertyName("delivery_address")] public string? DeliveryAddress { get; init; }

    /// <summary>Товар и количество в его единицах.</summary>
    public sealed record Item
    {
        [JsonPropertyName("product_id")] public string ProductId { get; init; } = string.Empty;
        /// <summary>
        /// Decimal keeps fractional quantities such as 1.5 exact.
        /// </summary>
        [JsonPropertyName("quantity")]   public decimal Quantity { get; init; }
    }
}
