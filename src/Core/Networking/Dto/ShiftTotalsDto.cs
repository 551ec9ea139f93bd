using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Итоги смены, в рублях: выручка всего и по способам оплаты, число заказов, расхождение
/// наличных при закрытии (плюс — излишек, минус — недостача). Поля движения наличных и
/// переводов null, когда сервер их не прислал.
/// </summary>
public sealed record ShiftTotalsDto
{
    [JsonPropertyName("total")]             public decimal Total { get; init; }
    [JsonPropertyName("cash")]              public decimal Cash { get; init; }
    [JsonPropertyName("card")]              public decimal Card { get; init; }
    [JsonPropertyName("transfer")]          public decimal Transfer { get; init; }
    [JsonPropertyName("qrcode")]            public decimal Qrcode { get; init; }
    [JsonPropertyName("mixed")]             public decimal Mixed { get; init; }
    [JsonPropertyName("online")]            public decimal Online { get; init; }
    [JsonPropertyName("orders")]            public int Orders { get; init; }
    [JsonPropertyName("cash_diff")]         public decimal CashDiff { get; init; }
    [JsonPropertyName("cash_refunds")]      public decimal? CashRefunds { get; init; }
    [JsonPropertyName("cash_payouts")]      public decimal? CashPayouts { get; init; }
    [JsonPropertyName("cash_expenses")]     public decimal? CashExpenses { get; init; }
    [JsonPropertyName("transfer_payouts")]  public decimal? TransferPayouts { get; init; }
    [JsonPropertyName("transfer_expenses")] public decimal? TransferExpenses { get; init; }
}
