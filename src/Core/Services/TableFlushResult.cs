namespace EldeVex.Core.Services;

/// <summary>
/// Outcome of flushing line changes to a table order.
/// </summary>
/// <param name="Pushed">True if the line changes were sent to the table order.</param>
/// <param name="CancelledOrderId">The order ID that was fully cancelled — null otherwise.</param>
/// <param name="Error">A short human-readable error, or null.</param>
/// <param name="Queued">True if the flush was queued for a later retry.</param>
public sealed record TableFlushResult(bool Pushed, string? CancelledOrderId, string? Error, bool Queued = false)
{
    /// <summary>
    /// Nothing sent, cancelled, failed or queued. Shared instance; record equality makes any
    /// all-default result compare equal to it.
    /// </summary>
    public static readonly TableFlushResult NoOp = new(false, null, null, false);
}
