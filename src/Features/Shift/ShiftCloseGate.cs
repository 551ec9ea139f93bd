/*
 * Three possible outcomes: ready (with a flag and an optional fiscal report), a list of unpaid
 * receipts, or a message.
 */
using EldeVex.Core.Fiscal;

namespace EldeVex.Features.Shift;

public abstract record ShiftCloseGate
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so callers can match against
    /// exactly these three cases.
    /// </summary>
    private ShiftCloseGate() { }

    public sealed record Ready(bool FrClosed, FiscalReportSummary? Report = null) : ShiftCloseGate;
    public sealed record Unpaid(IReadOnlyList<UnpaidReceipt> Receipts) : ShiftCloseGate;
    public sealed record Problem(string Message) : ShiftCloseGate;
}
