/*
 * Models what is read from the fiscal device after a receipt command as a closed set of cases: a
 * successful receipt, a zero total, or a missing VAT rate.
 */
using System;
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Chek buyrug'idan keyin FR haqida o'qilgan natija.
/// </summary>
public abstract record FiscalReceiptOutcome
{
    /// <summary>
    /// The private constructor keeps the set closed, so only the nested records can derive.
    /// </summary>
    private FiscalReceiptOutcome()
    {
    }

    /// <summary>Muvaffaqiyatli chek.</summary>
    public sealed record Receipt(JsonObject Body, long ReceiptSum, long Change, string Fingerprint) : FiscalReceiptOutcome
    {
        /// <summary>
        /// Body is compared by deep JSON content, because JsonObject compares by reference.
        /// </summary>
        public bool Equals(Receipt? other) =>
            other is not null
            && ReceiptSum == other.ReceiptSum
            && Change == other.Change
            && Fingerprint == other.Fingerprint
            && JsonNode.DeepEquals(Body, other.Body);

        /// <summary>
        /// Body is left out of the hash, which stays consistent because equal receipts share these
        /// three fields.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ReceiptSum, Change, Fingerprint);
    }

    /// <summary>Nol jami.</summary>
    public sealed record ZeroTotal() : FiscalReceiptOutcome;

    /// <summary>QQS stavkasi topilmadi.</summary>
    public sealed record NoVatRate(string VatCode) : FiscalReceiptOutcome;
}
