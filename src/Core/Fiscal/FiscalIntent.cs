using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace EldeVex.Core.Fiscal;

/// <summary>One record of the off-line fiscal journal.</summary>
public sealed record FiscalIntent
{
    /// <summary>Чек продажи.</summary>
    public const string KindReceipt = "RECEIPT";
    /// <summary>Чек возврата по заданию сервера.</summary>
    public const string KindRefund = "REFUND";

    /// <summary>Записано до отправки на ФР, ответа ещё нет.</summary>
    public const string Sending = "SENDING";
    /// <summary>Ответа не было: пробит ли документ, знает только ФР.</summary>
    public const string Unknown = "UNKNOWN";
    /// <summary>ФР документ пробил.</summary>
    public const string Done = "DONE";
    /// <summary>ФР документ не пробил.</summary>
    public const string Rejected = "REJECTED";

    /// <summary>
    /// The JSON names form the on-disk journal format; renaming one leaves that field unread in
    /// existing lines.
    /// </summary>
    [JsonPropertyName("externalId")] public string ExternalId { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("orderKey")] public string OrderKey { get; init; } = "";
    [JsonPropertyName("tableId")] public string? TableId { get; init; }
    [JsonPropertyName("orderId")] public string? OrderId { get; init; }
    /// <summary>
    /// Parsed only for receipts; cash operations never send it.
    /// </summary>
    [JsonPropertyName("requestJson")] public string RequestJson { get; init; } = "";
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; init; } = "";
    [JsonPropertyName("state")] public string State { get; init; } = "";
    [JsonPropertyName("fdNumber")] public long? FdNumber { get; init; }
    [JsonPropertyName("fpd")] public string? Fpd { get; init; }
    [JsonPropertyName("frShiftNumber")] public long? FrShiftNumber { get; init; }
    [JsonPropertyName("receiptNumber")] public long? ReceiptNumber { get; init; }
    [JsonPropertyName("online")] public bool? Online { get; init; }
    [JsonPropertyName("serialNumber")] public string? SerialNumber { get; init; }
    [JsonPropertyName("responseJson")] public string? ResponseJson { get; init; }
    [JsonPropertyName("rc")] public string? Rc { get; init; }
    /// <summary>
    /// Sent for receipts as ReceiptSum; the cash and non-cash parts are read from RequestJson.
    /// </summary>
    [JsonPropertyName("receiptSum")] public long? ReceiptSum { get; init; }
    [JsonPropertyName("change")] public long? Change { get; init; }
    [JsonPropertyName("paymentRecorded")] public bool PaymentRecorded { get; init; }
    [JsonPropertyName("orphan")] public bool Orphan { get; init; }
    [JsonPropertyName("note")] public string? Note { get; init; }
    [JsonPropertyName("reported")] public bool Reported { get; init; }
    [JsonPropertyName("amount")] public long? Amount { get; init; }   // cash-operation amount
    [JsonPropertyName("shiftId")] public string? ShiftId { get; init; }   // server shift id
    [JsonPropertyName("payJson")] public string? PayJson { get; init; }
    /// <summary>
    /// Epoch milliseconds, UTC; sent as PrintedAt through IsoInstant.
    /// </summary>
    [JsonPropertyName("createdAt")] public long CreatedAt { get; init; }
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; init; }
}

/// <summary>
/// Being an IOException, it is caught by handlers written for file errors.
/// </summary>
public sealed class FiscalJournalException(string message, Exception inner) : IOException(message, inner);
