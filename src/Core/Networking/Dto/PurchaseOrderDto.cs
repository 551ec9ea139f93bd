/*
 * A purchase order read from the server. Its money is long kopecks, unlike the decimal rubles of
 * customer orders.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Заказ поставщику. Status — «NEW», «CONFIRMED», … TotalCost — в копейках. SupplyId —
/// поставка на склад, заведённая при приёмке (null — ещё не принят).
/// </summary>
public sealed record PurchaseOrderDto
{
    [JsonPropertyName("id")]               public string Id { get; init; } = string.Empty;
    [JsonPropertyName("status")]           public string Status { get; init; } = string.Empty;
    /// <summary>
    /// This is filled once receipt creates a warehouse supply, so null is the test for an order not
    /// yet received.
    /// </summary>
    [JsonPropertyName("supply_id")]        public string? SupplyId { get; init; }
    /// <summary>
    /// Supplier may be null when the key is absent, so check it before reading its name.
    /// </summary>
    [JsonPropertyName("supplier")]         public StoreSupplierDto? Supplier { get; init; }
    [JsonPropertyName("created_at")]       public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("items")]            public List<PurchaseOrderItemDto> Items { get; init; } = new();
    /// <summary>
    /// The value is whole kopecks in a long, so 150000 shows as 1500 rubles after dividing by 100.
    /// </summary>
    [JsonPropertyName("total_cost")]       public long TotalCost { get; init; }
    [JsonPropertyName("payment_terms")]    public string? PaymentTerms { get; init; }
    [JsonPropertyName("contact_phone")]    public string? ContactPhone { get; init; }
    [JsonPropertyName("delivery_address")] public string? DeliveryAddress { get; init; }
    [JsonPropertyName("comment")]          public string? Comment { get; init; }
}
