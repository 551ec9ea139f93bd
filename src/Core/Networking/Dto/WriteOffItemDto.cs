using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Запись списания со склада. Quantity — в единицах позиции; TotalCost — в копейках.
/// Reason — код причины, ReasonLabel — её название. ActorName — кто списал.
/// </summary>
public sealed record WriteOffItemDto
{
    [JsonPropertyName("id")]           public string Id { get; init; } = string.Empty;
    [JsonPropertyName("stock_item")]   public WriteOffStockRef StockItem { get; init; } = new();
    [JsonPropertyName("quantity")]     public double Quantity { get; init; }
    [JsonPropertyName("reason")]       public string? Reason { get; init; }
    [JsonPropertyName("reason_label")] public string? ReasonLabel { get; init; }
    [JsonPropertyName("comment")]      public string? Comment { get; init; }
    [JsonPropertyName("actor_name")]   public string? ActorName { get; init; }
    [JsonPropertyName("created_at")]   public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("total_cost")]   public long TotalCost { get; init; }
}
