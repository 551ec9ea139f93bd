using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело оплаты заказа. PaymentMethod — API-имя способа («cash», «card», «transfer», «qrcode»,
/// «mixed»). Amount — к оплате после скидки, в рублях. Для «mixed» заданы части Cash, Card,
/// Transfer, Qrcode. Received — сколько наличных дал гость. ClientRequestId — ключ оплаты
/// («pay-…»), чтобы повтор не провёл её дважды. Fiscal — исход фискального чека.
/// </summary>
public sealed record PayOrderRequestDto
{
    [JsonPropertyName("payment_method")]    public string PaymentMethod { get; init; } = string.Empty;
    [JsonPropertyName("amount")]            public decimal Amount { get; init; }
    [JsonPropertyName("discount_percent")]  public int DiscountPercent { get; init; }
    [JsonPropertyName("cash")]              public decimal? Cash { get; init; }
    [JsonPropertyName("card")]              public decimal? Card { get; init; }
    [JsonPropertyName("transfer")]          public decimal? Transfer { get; init; }
    [JsonPropertyName("qrcode")]            public decimal? Qrcode { get; init; }
    [JsonPropertyName("received")]          public decimal? Received { get; init; }
    [JsonPropertyName("client_request_id")] public string? ClientRequestId { get; init; }
    [JsonPropertyName("fiscal")]            public FiscalPayDto? Fiscal { get; init; }
}
