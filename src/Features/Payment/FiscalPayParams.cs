using System.Globalization;
using System.Text.Json.Nodes;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;

namespace EldeVex.Features.Payment;

/// <summary>
/// Параметры только что найденного отпуска клиенту (способ оплаты, фиксированная скидка, разбивка),
/// чтобы при доставке фискального ответа достроить кассовую запись без выбора способа оплаты повторно.
/// </summary>
public sealed record FiscalPayParams(
    /// <summary>
    /// Payment method API name (<c>Core.Models.PaymentMethods.ApiValue</c>); empty when the method has no API name.
    /// </summary>
    string Method,
    int DiscountPercent = 0,
    string? Cash = null,
    string? Card = null,
    string? Transfer = null,
    string? Qrcode = null,
    /// <summary>
    /// Cash received from the customer (set only when method = cash).
    /// </summary>
    string? Received = null)
{
    public string ToJson()
    {
        JsonObject json = new() { ["method"] = Method, ["discountPercent"] = DiscountPercent };
        Put("cash", Cash);
        Put("card", Card);
        Put("transfer", Transfer);
        Put("qrcode", Qrcode);
        Put("received", Received);
        return EldeVex.Core.Fiscal.FiscatJson.Text(json);

        void Put(string key, string? value)
        {
            // Null parts are omitted rather than written as JSON null.
            if (value is not null) json[key] = value;
        }
    }

    public static FiscalPayParams? Parse(string? json)
    {
        JsonObject? node = EldeVex.Core.Fiscal.FiscatJson.ParseObject(json);
        if (node is null) return null;
        string? method = EldeVex.Core.Fiscal.FiscatJson.Str(node, "method");
        // A missing or empty method rejects the whole record. Of writes an empty method when there
        // is no API name, so such JSON parses back to null.
        if (method is not { Length: > 0 }) return null;
        long discount = EldeVex.Core.Fiscal.FiscatJson.Whole(node, "discountPercent") ?? 0;
        // The discount is clamped to 0–100, so a stored 150 comes back as 100 and -5 as 0.
        return new FiscalPayParams(
            method,
            (int)Math.Clamp(discount, 0L, 100L),
            EldeVex.Core.Fiscal.FiscatJson.Str(node, "cash"),
            EldeVex.Core.Fiscal.FiscatJson.Str(node, "card"),
            EldeVex.Core.Fiscal.FiscatJson.Str(node, "transfer"),
            EldeVex.Core.Fiscal.FiscatJson.Str(node, "qrcode"),
            EldeVex.Core.Fiscal.FiscatJson.Str(node, "received"));
    }

    /// <summary>Parameters from the operator's <c>PaymentChoice</c> (skips empty amounts, ignores received without cash).</summary>
    public static FiscalPayParams Of(
        PaymentMethod method, MixedPaymentSplit? split, int discountPercent, decimal cashReceived)
    {
        // Null, zero and negative amounts become null, so unpaid parts are left out of the JSON.
        string? Part(decimal? value) => value is > 0 ? Plain(value.Value) : null;
        // The split applies only to mixed payment; for other methods it is ignored even when
        // passed.
        MixedPaymentSplit? s = method == PaymentMethod.Mixed ? split : null;

        return new FiscalPayParams(
            PaymentMethods.ApiValue(method) ?? string.Empty,
            discountPercent,
            s is { } ss ? Part(ss.Cash) : null,
            s is { } sc ? Part(sc.Card) : null,
            s is { } st ? Part(st.Transfer) : null,
            s is { } sq ? Part(sq.QrCode) : null,
            method == PaymentMethod.Cash && cashReceived > 0 ? Plain(cashReceived) : null);
    }

    /// <summary>
    /// Invariant culture writes 1234.5 with a dot, whatever the cashier's locale.
    /// </summary>
    private static string Plain(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
