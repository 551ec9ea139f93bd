using EldeVex.Core.Models;

namespace EldeVex.Core.Services;

/// <summary>
/// Outcome of a table payment: the payment result on success, or an error
/// message on failure, plus flags for a changed bill or one paid elsewhere.
/// </summary>
public sealed record TablePaymentResult(
    PaymentResult? Result,
    string? Error,
    bool OrderChanged = false,
    bool PaidElsewhere = false
)
{
    /// <summary>
    /// Failure carries no result, and both flags stay false through their defaults.
    /// </summary>
    public static TablePaymentResult Failed(string error) => new(null, error);
}
