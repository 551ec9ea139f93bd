using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Кассовая смена. ClosedAt = null — смена открыта. Суммы — в рублях. MaxDiscountPercent —
/// наибольшая скидка, которую кассир может дать в этой смене.
/// </summary>
public sealed record ShiftDto
{
    [JsonPropertyName("id")]                   public string Id { get; init; } = string.Empty;
    [JsonPropertyName("shift_number")]         public int ShiftNumber { get; init; }
    [JsonPropertyName("cashier_name")]         public string? CashierName { get; init; }
    [JsonPropertyName("opened_at")]            public DateTimeOffset? OpenedAt { get; init; }
    [JsonPropertyName("closed_at")]            public DateTimeOffset? ClosedAt { get; init; }
    [JsonPropertyName("opening_cash")]         public decimal? OpeningCash { get; init; }
    [JsonPropertyName("closing_cash")]         public decimal? ClosingCash { get; init; }
    [JsonPropertyName("max_discount_percent")] public int? MaxDiscountPercent { get; init; }
    [JsonPropertyName("totals")]               public ShiftTotalsDto Totals { get; init; } = new();
}
