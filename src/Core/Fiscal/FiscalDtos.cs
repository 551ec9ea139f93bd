using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Referinta la un document fiscal: numarul FD + FPD; shiftNumber/receiptNumber
/// pot lipsi.
/// </summary>
public sealed record FiscalDocRef(long FdNumber, string Fpd, bool? Online,
    long? ShiftNumber, long? ReceiptNumber);

/// <summary>
/// The report stays as raw JSON, so whoever consumes the shift close reads its fields.
/// </summary>
public sealed record FiscalShiftClose(FiscalDocRef Doc, JsonObject Report);

/// <summary>Document gasit dupa ExternalId-ul propriu (getFDByExternalID).</summary>
public sealed record FiscalFoundDocument(
    string FormCode, long FdNumber, string Fpd,
    long? ShiftNumber, long? ReceiptNumber, JsonObject Raw)
{
    /// <summary>
    /// A found document has no online flag, so the reference gets Online = null, the same as an
    /// unknown value.
    /// </summary>
    public FiscalDocRef ToDocRef() =>
        new(FdNumber, Fpd, null, ShiftNumber, ReceiptNumber);
}

/// <summary>
/// Sumar al unui raport de numerar pe tura: totalul de numerar si operatiile
/// (tip, suma, momentul in secunde epoch).
/// </summary>
public sealed record FiscalCashReport(
    long TotalCash, IReadOnlyList<FiscalCashReport.Operation> Operations)
{
    /// <summary>
    /// Amount is a whole number, and the timestamp is in seconds since the Unix epoch, not
    /// milliseconds.
    /// </summary>
    public sealed record Operation(string Kind, long Amount, long TimestampEpochSec);
}

/// <summary>
/// Metoda API: calea apelata si codul formei documentului.
/// </summary>
public sealed record FiscatMethod(string Path, string FormCode)
{
    /// <summary>
    /// Path is the method name called on the printer, and FormCode is the document form code paired
    /// with it.
    /// </summary>
    public static readonly FiscatMethod DeviceStatus =
        new("deviceStatus", "DEVICE_STATUS");
    public static readonly FiscatMethod OpenShift = new("openShift", "OPEN_SHIFT");
    public static readonly FiscatMethod CloseShift = new("closeShift", "CLOSE_SHIFT");
    public static readonly FiscatMethod Receipt = new("formReceipt", "RECEIPT");
    public static readonly FiscatMethod FdByExternalId =
        new("getFDByExternalID", "PRINT_FD_BY_EXTERNAL_ID");
    public static readonly FiscatMethod XReport = new("getXReport", "GET_X_REPORT");
    public static readonly FiscatMethod AddCash = new("addCash", "ADD_CASH");
    public static readonly FiscatMethod RemoveCash = new("removeCash", "REMOVE_CASH");
    public static readonly FiscatMethod ShiftCashReport =
        new("getShiftCashReport", "GET_SHIFT_CASH_REPORT");
    public static readonly FiscatMethod OpenDrawer = new("openDrawer", "OPEN_DRAWER");
    public static readonly FiscatMethod WriteCustomLog =
        new("writeCustomLog", "WRITE_CUSTOM_LOG");
}
