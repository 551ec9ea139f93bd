using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Платёж по заказу. Method — API-имя способа оплаты, Status — «paid», «pending», «failed», …;
/// Amount — в рублях.
/// </summary>
public sealed record OrderPaymentDto
{
    [JsonPropertyName("method")] public string Method { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    [JsonPropertyName("amount")] public decimal Amount { get; init; }

    /// <summary>Платёж проведён (статус «paid» в любом регистре).</summary>
    [JsonIgnore]
    public bool IsPaidRow => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);
}
