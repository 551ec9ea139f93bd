/*
 * Represents a shift fiscal report outcome as one of three cases (an X summary, a cash report or a
 * failure message), plus a display row for unpaid orders.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EldeVex.Features.Shift;

public abstract record ShiftFiscalReport
{
    /// <summary>
    /// Private, so only the nested records can derive and these three cases are the full set.
    /// </summary>
    private ShiftFiscalReport()
    {
    }

    public sealed record X(EldeVex.Core.Fiscal.FiscalReportSummary Summary) : ShiftFiscalReport;

    public sealed record Cash(EldeVex.Core.Fiscal.FiscalCashReport Report) : ShiftFiscalReport;

    public sealed record Failed(string Message) : ShiftFiscalReport;
}

// One billed-but-unpaid order, for the "Unpaid orders" dialog — a plain row.
public sealed record UnpaidReceiptRow(UnpaidReceipt Receipt, string Line);
