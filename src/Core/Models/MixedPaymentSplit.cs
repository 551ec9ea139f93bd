namespace EldeVex.Core.Models;

/// <summary>
/// Breakdown of a mixed payment across four payment methods.
/// </summary>
public readonly record struct MixedPaymentSplit(decimal Cash, decimal Card, decimal Transfer, decimal QrCode)
{
    public decimal Total => Cash + Card + Transfer + QrCode;
    /// <summary>
    /// True whenever the four amounts sum to zero, e.g. Cash 5 and Card -5.
    /// </summary>
    public bool IsEmpty => Total == 0m;
}
