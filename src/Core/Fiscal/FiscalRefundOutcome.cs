/*
 * Models each possible result of a fiscal-refund print job as one case of a closed record
 * hierarchy that callers can match on.
 */
namespace EldeVex.Core.Fiscal;

/// <summary>Closed result of a fiscal-refund (НЛП) print job.</summary>
public abstract record FiscalRefundOutcome
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so no outside type can add an
    /// outcome.
    /// </summary>
    private FiscalRefundOutcome() { }

    public sealed record Done(long? FdNumber, bool Retried) : FiscalRefundOutcome();
    public sealed record NotEnoughCash(long? OnFr, long Needed, long? Shortfall) : FiscalRefundOutcome();
    public sealed record Failed(string Message, string? Rc = null) : FiscalRefundOutcome();
    public sealed record Taken : FiscalRefundOutcome;
    public sealed record NoDevice : FiscalRefundOutcome;
    public sealed record Unknown(string Message) : FiscalRefundOutcome();
}
