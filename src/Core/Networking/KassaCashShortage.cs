using System.Text.Json.Nodes;

namespace EldeVex.Core.Networking;

/// <summary>
/// Отказ сервера KASSA_CASH_SHORTAGE: в кассе смены меньше наличных, чем операция выдаёт.
/// Суммы — в копейках; Available и AfterPayment бывают отрицательными.
/// </summary>
public sealed class KassaCashShortage
{
    private const string ErrorCode = "KASSA_CASH_SHORTAGE";

    public int? ShiftNumber { get; private init; }
    public long Available { get; private init; }
    public long Amount { get; private init; }
    public long Shortage { get; private init; }
    public long AfterPayment { get; private init; }

    /// <summary>The server's refusal of a payout from the drawer, with its figures; false for any other error.</summary>
    public static bool TryFrom(Exception error, out KassaCashShortage shortage)
    {
        shortage = null!;
        if (error is not ApiException { Code: ErrorCode } api) return false;
        var details = api.Details;
        shortage = new KassaCashShortage
        {
            ShiftNumber = details?["shift_number"] is JsonValue number && number.TryGetValue(out int value) ? value : null,
            Available = Kopecks(details, "available"),
            Amount = Kopecks(details, "amount"),
            Shortage = Kopecks(details, "shortage"),
            AfterPayment = Kopecks(details, "after_payment"),
        };
        return true;
    }

    private static long Kopecks(JsonObject? details, string name)
        => details?[name] is JsonValue value && value.TryGetValue(out long kopecks) ? kopecks : 0;
}
