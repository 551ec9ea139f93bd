/*
 * Holds one order's payment: method, total, paid time, optional split, queued flag.
 */
namespace EldeVex.Core.Models;

/// <summary>
/// Queued is false unless the caller passes it.
/// </summary>
public sealed record PaymentResult(
    string OrderId,
    PaymentMethod Method,
    decimal Total,
    MixedPaymentSplit? Split,
    DateTimeOffset PaidAt,
    bool Queued = false);
