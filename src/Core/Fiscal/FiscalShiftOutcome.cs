/*
 * Represents the result of a device shift operation as a closed set of cases: opened or closed
 * (flagging whether done by us), already open, no device found, or failed.
 */
namespace EldeVex.Core.Fiscal;

/// <summary>
/// The two device shift operations and their outcomes.
/// </summary>
public abstract record FiscalShiftOutcome
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so callers can
    /// match exhaustively on these cases.
    /// </summary>
    private FiscalShiftOutcome() { }

    public sealed record Opened(bool ByUs, FiscalCashOutcome Cash) : FiscalShiftOutcome;

    public sealed record Closed(bool ByUs, FiscalReportSummary Report) : FiscalShiftOutcome;

    public sealed record AlreadyOpen(long? OpenedAtEpochSec) : FiscalShiftOutcome;

    public sealed record NoDevice() : FiscalShiftOutcome;

    public sealed record Failed(string Message, string? Rc, bool Paper = false, bool Unsettled = false) : FiscalShiftOutcome;
}
