using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Задание серверу-кассе на фискальный документ, сейчас только возврат (Kind «REFUND»).
/// Amount — сумма возврата в копейках. Body — готовый документ для ФР (receiptSum, products, …).
/// Receipt — чек продажи, на который возврат; Order — заказ, если сервер его знает; Payments —
/// оплаты заказа (пусто — оплата по чеку не записана). RequestedAt — ISO 8601.
/// </summary>
public sealed record FiscalTaskDto
{
    [JsonPropertyName("id")]          public string Id { get; init; } = string.Empty;
    [JsonPropertyName("kind")]        public string Kind { get; init; } = string.Empty;
    [JsonPropertyName("externalId")]  public string ExternalId { get; init; } = string.Empty;
    [JsonPropertyName("amount")]      public long Amount { get; init; }
    [JsonPropertyName("body")]        public JsonObject? Body { get; init; }
    [JsonPropertyName("receipt")]     public ReceiptInfo Receipt { get; init; } = new();
    [JsonPropertyName("order")]       public OrderInfo? Order { get; init; }
    [JsonPropertyName("payments")]    public List<PaymentInfo> Payments { get; init; } = new();
    [JsonPropertyName("requestedBy")] public string? RequestedBy { get; init; }
    [JsonPropertyName("requestedAt")] public string? RequestedAt { get; init; }

    /// <summary>Чек продажи: его ключ в журнале, номер ФД, когда и каким аппаратом пробит.</summary>
    public sealed record ReceiptInfo
    {
        [JsonPropertyName("externalId")] public string? ExternalId { get; init; }
        [JsonPropertyName("fdNumber")]   public long? FdNumber { get; init; }
        [JsonPropertyName("printedAt")]  public string? PrintedAt { get; init; }
        [JsonPropertyName("deviceName")] public string? DeviceName { get; init; }
    }

    /// <summary>Заказ возврата: id, номер и место («Стол 5», «Вынос»).</summary>
    public sealed record OrderInfo
    {
        [JsonPropertyName("id")]     public string? Id { get; init; }
        [JsonPropertyName("number")] public int? Number { get; init; }
        [JsonPropertyName("place")]  public string? Place { get; init; }
    }

    /// <summary>Оплата заказа: API-имя способа и сумма в копейках.</summary>
    public sealed record PaymentInfo
    {
        [JsonPropertyName("method")] public string Method { get; init; } = string.Empty;
        [JsonPropertyName("amount")] public long Amount { get; init; }
    }
}
