using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Состав заказа стола целиком. OrderType — «hall» или «takeaway». OrderId — заказ на сервере,
/// null — создать новый. ClientRequestId — локальный id черновика, ClientCreatedAt — когда он
/// заведён (ISO 8601, UTC). ItemChanges — журнал правок количества с прошлой отправки.
/// MergeWaiterItems — сохранить позиции, которые официант добавил тем временем.
/// </summary>
public sealed record UpsertTableOrderRequestDto
{
    [JsonPropertyName("items")]              public List<UpsertTableOrderItemDto> Items { get; init; } = new();
    [JsonPropertyName("comment")]            public string? Comment { get; init; }
    [JsonPropertyName("customer_phone")]     public string? CustomerPhone { get; init; }
    [JsonPropertyName("delivery_address")]   public string? DeliveryAddress { get; init; }
    [JsonPropertyName("order_type")]         public string OrderType { get; init; } = string.Empty;
    [JsonPropertyName("order_id")]           public string? OrderId { get; init; }
    [JsonPropertyName("client_request_id")]  public string ClientRequestId { get; init; } = string.Empty;
    [JsonPropertyName("client_created_at")]  public string ClientCreatedAt { get; init; } = string.Empty;
    [JsonPropertyName("item_changes")]       public List<ItemChangeDto> ItemChanges { get; init; } = new();
    [JsonPropertyName("merge_waiter_items")] public bool MergeWaiterItems { get; init; }
}
