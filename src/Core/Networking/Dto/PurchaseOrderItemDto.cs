/*
 * One line of a purchase order, priced in long kopecks.
 */
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Позиция заказа поставщику. Price и LineTotal — в копейках.</summary>
public sealed record PurchaseOrderItemDto
{
    [JsonPropertyName("name")]       public string Name { get; init; } = string.Empty;
    [JsonPropertyName("unit")]       public string? Unit { get; init; }
    /// <summary>
    /// Quantity is a decimal, so 2.5 is valid, while the money fields stay whole kopecks.
    /// </summary>
    [JsonPropertyName("quantity")]   public decimal Quantity { get; init; }
    [JsonPropertyName("price")]      public long Price { get; init; }
    /// <summary>
    /// LineTotal comes from the server and is not checked against Quantity × Price.
    /// </summary>
    [JsonPropertyName("line_total")] public long LineTotal { get; init; }
}
