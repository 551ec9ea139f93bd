using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело отмены заказа: правки, не дошедшие до сервера, и необязательная причина.</summary>
public sealed record CancelOrderRequestDto
{
    [JsonPropertyName("item_changes")] public List<ItemChangeDto> ItemChanges { get; init; } = new();
    [JsonPropertyName("reason")]       public string? Reason { get; init; }
}
