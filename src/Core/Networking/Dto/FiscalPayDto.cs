using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Фискальная часть оплаты: как продажа прошла через ФР. Status — «fiscalized»,
/// «not_required» или «skipped» (тогда SkipReason и Rc — почему). Суммы — в копейках,
/// PrintedAt — ISO 8601, UTC. Request/Response — документ, отправленный на ФР, и его ответ.
/// </summary>
public sealed record FiscalPayDto
{
    [JsonPropertyName("status")]        public string? Status { get; init; }
    [JsonPropertyName("externalId")]    public string? ExternalId { get; init; }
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
    [JsonPropertyName("printedAt")]     public string? PrintedAt { get; init; }
    [JsonPropertyName("request")]       public JsonObject? Request { get; init; }
    [JsonPropertyName("response")]      public JsonObject? Response { get; init; }
    /// <summary>Почему чек пропущен; не длиннее 300 символов.</summary>
    [JsonPropertyName("skipReason")]    public string? SkipReason { get; init; }
    /// <summary>Код причины (ответ ФР или свой код кассы).</summary>
    [JsonPropertyName("rc")]            public string? Rc { get; init; }
}
