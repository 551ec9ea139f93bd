using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело отправки на сервер документа из фискального журнала (чек, возврат, внесение, выплата,
/// открытие и закрытие смены ФР). Для внесения и выплаты задана только сумма — в Cash.
/// Суммы — в копейках, PrintedAt — ISO 8601, UTC. ExternalId — ключ документа: повтор сервер
/// не заводит второй раз.
/// </summary>
public sealed record FiscalDocumentRequestDto
{
    [JsonPropertyName("externalId")]    public string ExternalId { get; init; } = string.Empty;
    [JsonPropertyName("kind")]          public string Kind { get; init; } = string.Empty;
    [JsonPropertyName("orderId")]       public string? OrderId { get; init; }
    [JsonPropertyName("shiftId")]       public string? ShiftId { get; init; }
    [JsonPropertyName("fdNumber")]      public long? FdNumber { get; init; }
    [JsonPropertyName("fpd")]           public string? Fpd { get; init; }
    [JsonPropertyName("shiftNumber")]   public long? ShiftNumber { get; init; }
    [JsonPropertyName("receiptNumber")] public long? ReceiptNumber { get; init; }
    [JsonPropertyName("online")]        public bool? Online { get; init; }
    [JsonPropertyName("serialNumber")]  public string? SerialNumber { get; init; }
    [JsonPropertyName("receiptSum")]    public long? ReceiptSum { get; init; }
    [JsonPropertyName("cash")]          public long? Cash { get; init; }
    [JsonPropertyName("nonCash")]       public long? NonCash { get; init; }
    [JsonPropertyName("change")]        public long? Change { get; init; }
    [JsonPropertyName("printedAt")]     public string PrintedAt { get; init; } = string.Empty;
    [JsonPropertyName("note")]          public string? Note { get; init; }
    [JsonPropertyName("request")]       public JsonObject? Request { get; init; }
    [JsonPropertyName("response")]      public JsonObject? Response { get; init; }
}
