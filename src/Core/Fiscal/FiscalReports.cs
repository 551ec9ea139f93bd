/*
 * Turns a fiscal shift report held as JSON into totals, and models a report request's result as
 * one of three cases. OfClosing parses an entry's stored response and passes its report object to
 * Of, which picks the income and refund rows and reads each figure through Number.
 */
using System.Text.Json;

namespace EldeVex.Core.Fiscal;

/// <summary>Outcome of a fiscal report request: data, a failure message, or no fiscal device.</summary>
public abstract record FiscalReportOutcome<T>
{
    /// <summary>
    /// The private constructor closes the hierarchy, so an outcome can only be Ok, Failed or
    /// NoDevice.
    /// </summary>
    private FiscalReportOutcome() { }

    public sealed record Ok(T Data) : FiscalReportOutcome<T>;
    public sealed record Failed(string Message) : FiscalReportOutcome<T>;
    public sealed record NoDevice : FiscalReportOutcome<T>;
}

/// <summary>Parsed shift report totals.</summary>
public sealed record FiscalReportSummary(
    long? ShiftNumber,
    long Receipts,
    long IncomeCount,
    long IncomeSum,
    long RefundCount,
    long RefundSum)
{
    public static FiscalReportSummary Of(System.Text.Json.Nodes.JsonObject report)
    {
        var rows = (FiscatJson.Arr(report, "receiptsInfo") ?? []).OfType<System.Text.Json.Nodes.JsonObject>().ToList();
        var income = TypedRow(rows, "INCOME");
        var refund = TypedRow(rows, "REVERT_INCOME");
        // Used only when the report has no readable totalReceiptCount; a row without a readable
        // count adds zero.
        var rowReceipts = rows.Sum(r => Number(r, "count") ?? 0);
        // A missing income or refund row gives a zero count and sum rather than null.
        return new FiscalReportSummary(
            Number(report, "shiftNumber"),
            Number(report, "totalReceiptCount") ?? rowReceipts,
            income == null ? 0 : Number(income, "count") ?? 0,
            income == null ? 0 : Number(income, "amount") ?? 0,
            refund == null ? 0 : Number(refund, "count") ?? 0,
            refund == null ? 0 : Number(refund, "amount") ?? 0);
    }

    public static FiscalReportSummary? OfClosing(FiscalIntent entry)
    {
        var response = FiscatJson.ParseObject(entry.ResponseJson);
        var report = response == null ? null : FiscatJson.Obj(response, "report");
        return report == null ? null : Of(report);
    }

    private static long? Number(System.Text.Json.Nodes.JsonObject obj, string name)
    {
        var s = FiscatJson.Str(obj, name);
        if (s == null) return null;
        long integral;
        if (long.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out integral))
            return integral;
        // Fallback for decimal or exponent text: "12.7" truncates to 12 and "1e3" gives 1000,
        // while NaN, infinities and magnitudes of 9e18 or more give null.
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v) || Math.Abs(v) >= 9e18) return null;
        return (long)v;
    }

    /// <summary>
    /// Only the first row with exactly this type is used, and later rows of the same type are
    /// ignored.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject? TypedRow(List<System.Text.Json.Nodes.JsonObject> rows, string type) =>
        rows.FirstOrDefault(r => FiscatJson.StrictString(r, "type") == type);
}
