/*
 * A warehouse supply as the server reports it, with money in long kopecks and its lines in Items.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Поставка на склад. TotalCost и PaidAmount — в копейках. PaymentSource — чем платили
/// (API-имя источника), null — не указано.
/// </summary>
public sealed record SupplyDto
{
    [JsonPropertyName("id")]             public string Id { get; init; } = string.Empty;
    [JsonPropertyName("supplier_name")]  public string? SupplierName { get; init; }
    [JsonPropertyName("payment_source")] public string? PaymentSource { get; init; }
    [JsonPropertyName("comment")]        public string? Comment { get; init; }
    [JsonPropertyName("total_cost")]     public long TotalCost { get; init; }
    /// <summary>
    /// PaidAmount is separate from TotalCost. For example, TotalCost 120000 and PaidAmount 50000
    /// leave a 70000-kopeck gap, which is 700 rubles.
    /// </summary>
    [JsonPropertyName("paid_amount")]    public long PaidAmount { get; init; }
    /// <summary>
    /// ItemsCount is taken from the server, and nothing here ties it to Items.Count.
    /// </summary>
    [JsonPropertyName("items_count")]    public int ItemsCount { get; init; }
    [JsonPropertyName("created_at")]     public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("items")]          public List<SupplyItemDto> Items { get; init; } = new();
}
