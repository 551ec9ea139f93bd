// Stand-in for the INPAS DualConnector ("DC1000SB") card terminal service: the operations. Field
// ids, operation codes and status values are the ones InpasDcCodec uses
// (src/Core/Acquiring/AcquiringTerminalFactory.cs:99-124): request fields 0 amount, 4 currency,
// 25 operation, 14 RRN (for cancel/refund), 27 terminal id; reply fields 39 status (1 approved,
// 16 declined), 15 host code, 19 text, 14 RRN, 13 auth code, 10 PAN, 27 terminal id, 90 receipt
// (hex, windows-1251, blocks tagged "0X??^^" and ending in "~"); service errors as <errorcode>
// (16 busy, 3 request not accepted).
//
// Rule: a purchase or refund whose amount ends in 99 kopecks is declined (status 16, host code 05).

using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace EldeVex.Stubs.CardTerminal;

/// <summary>
/// Answers card operations with no card and no bank involved: approval depends only on the request
/// fields and on this object's in-memory state. On a real terminal, the cardholder's card and the
/// issuing bank decide. As a result, every approved reply carries the same masked card number, and
/// nothing is awaited beyond the fixed delay.
/// </summary>
public sealed class DcTerminal(string terminalId, TimeSpan delay)
{
    private const string OpPurchase = "1";
    private const string OpCancel = "4";
    private const string OpRefund = "29";
    private const string OpTestLink = "26";
    private const string OpSettlement = "59";
    private const string MaskedPan = "411111******1111";

    private readonly string _terminalId = terminalId;
    private readonly TimeSpan _delay = delay;
    private readonly Lock _gate = new();
    /// <summary>Replies by sessionID and operation: a repeated request gets the same reply, not a second charge.</summary>
    private readonly Dictionary<string, byte[]> _replies = new();
    /// <summary>Approved purchases by RRN.</summary>
    private readonly Dictionary<string, Purchase> _purchases = new();
    /// <summary>Approved operations since the last settlement.</summary>
    private readonly List<(string Op, long Amount)> _batch = new();
    private int _busy;
    private int _sequence;

    private sealed class Purchase(long amount)
    {
        public long Amount { get; } = amount;
        public long Refunded { get; set; }
        public bool Cancelled { get; set; }
    }

    public async Task<byte[]> HandleAsync(byte[] body)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return Error("16", "терминал занят другой операцией");
        try
        {
            // The fixed delay takes the place of the time a cardholder and the bank would take. It
            // runs before the request is even parsed, so a malformed request is also answered only
            // after it.
            await Task.Delay(_delay);
            return Handle(body);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    private byte[] Handle(byte[] body)
    {
        XDocument request;
        try
        {
            // XmlReader honours encoding="windows-1251" in the declaration.
            using var reader = XmlReader.Create(new MemoryStream(body));
            request = XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            return Error("3", "запрос не разобран: " + e.Message);
        }

        var fields = new Dictionary<int, string>();
        foreach (var field in request.Root?.Elements("field") ?? [])
        {
            if (int.TryParse(field.Attribute("id")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                fields[id] = field.Value.Trim();
        }

        var op = fields.GetValueOrDefault(25, "");
        var session = request.Root?.Element("sessionID")?.Value.Trim() ?? "";
        lock (_gate)
        {
            var key = session + "|" + op;
            if (session.Length > 0 && _replies.TryGetValue(key, out var earlier))
            {
                Console.WriteLine($"card terminal stand-in: op {op}, session {session}: repeat, same reply");
                return earlier;
            }

            var reply = op switch
            {
                OpPurchase or OpRefund or OpCancel => Payment(op, fields),
                OpTestLink => Reply(Approved(fields, "Связь с банком есть", ReceiptText("ПРОВЕРКА СВЯЗИ", null, null, null))),
                OpSettlement => Settlement(fields),
                _ => Error("3", $"неизвестная операция «{op}» (поле 25)"),
            };
            if (session.Length > 0)
                _replies[key] = reply;
            var shown = Regex.Replace(Encoding.GetEncoding(1251).GetString(reply), "<field id=\"90\"[^>]*>[^<]*</field>|<\\?xml[^>]*>", "");
            Console.WriteLine($"card terminal stand-in: op {op}, amount {fields.GetValueOrDefault(0, "-")}, session {session}: {shown}");
            return reply;
        }
    }

    private byte[] Payment(string op, Dictionary<int, string> fields)
    {
        var rrn = fields.GetValueOrDefault(14);
        Purchase? original = null;
        if (!string.IsNullOrEmpty(rrn) && !_purchases.TryGetValue(rrn, out original))
            return Reply(Declined(fields, "Операция не найдена", "25"));
        if (op == OpCancel && original is null)
            return Error("3", "для отмены нужен RRN (поле 14)");

        long? amount = Kopecks(fields.GetValueOrDefault(0)) ?? (op == OpCancel ? original!.Amount - original.Refunded : null);
        if (amount is not > 0)
            return Error("3", "нет суммы операции (поле 0)");

        if (op != OpCancel && amount % 100 == 99)
            return Reply(Declined(fields, "ОТКАЗАНО", "05"));
        if (original is not null && original.Cancelled)
            return Reply(Declined(fields, "Операция уже отменена", "12"));
        if (op == OpCancel && amount != original!.Amount - original.Refunded)
            return Reply(Declined(fields, "Сумма отмены не равна сумме операции", "13"));
        if (op == OpRefund && original is not null && amount > original.Amount - original.Refunded)
            return Reply(Declined(fields, "Сумма возврата больше суммы операции", "13"));

        // A purchase or refund gets a new RRN; a cancel answers with the RRN it cancels.
        var number = ++_sequence;
        var replyRrn = op == OpCancel
            ? rrn!
            : DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture) + number.ToString("D6", CultureInfo.InvariantCulture);
        // The authorisation code is computed from the local operation counter, whereas on a real
        // terminal it comes from the bank. Because the counter starts at zero for each instance,
        // the same codes come back in the same order after every restart.
        var authCode = ((number * 7919L + 104729L) % 1_000_000L).ToString("D6", CultureInfo.InvariantCulture);
        if (op == OpPurchase)
            _purchases[replyRrn] = new Purchase(amount.Value);
        else if (op == OpCancel)
            original!.Cancelled = true;
        else if (original is not null)
            original.Refunded += amount.Value;
        _batch.Add((op, amount.Value));

        var title = op switch { OpPurchase => "ОПЛАТА", OpCancel => "ОТМЕНА", _ => "ВОЗВРАТ" };
        var answer = Approved(fields, "ОДОБРЕНО", ReceiptText(title, amount, replyRrn, authCode));
        answer.Add((0, amount.Value.ToString(CultureInfo.InvariantCulture)));
        answer.Add((14, replyRrn));
        answer.Add((13, authCode));
        answer.Add((10, MaskedPan));
        return Reply(answer);
    }

    private byte[] Settlement(Dictionary<int, string> fields)
    {
        var lines = new List<string> { $"Операций: {_batch.Count}" };
        foreach (var (op, title) in new[] { (OpPurchase, "Оплата"), (OpCancel, "Отмена"), (OpRefund, "Возврат") })
        {
            var ops = _batch.Where(b => b.Op == op).ToList();
            lines.Add($"{title}: {ops.Count} на {Rubles(ops.Sum(b => b.Amount))} RUB");
        }

        _batch.Clear();
        return Reply(Approved(fields, "Сверка итогов выполнена", ReceiptText("СВЕРКА ИТОГОВ", null, null, null, lines)));
    }

    private List<(int Id, string Value)> Approved(Dictionary<int, string> fields, string text, string receipt) =>
    [
        (39, "1"), (15, "00"), (19, text), (25, fields.GetValueOrDefault(25, "")),
        (27, fields.GetValueOrDefault(27) is { Length: > 0 } tid ? tid : _terminalId), (90, receipt),
    ];

    private List<(int Id, string Value)> Declined(Dictionary<int, string> fields, string text, string hostCode) =>
    [
        (39, "16"), (15, hostCode), (19, text), (25, fields.GetValueOrDefault(25, "")),
        (27, fields.GetValueOrDefault(27) is { Length: > 0 } tid ? tid : _terminalId),
    ];

    /// <summary>Customer and merchant copies, each a "0X??^^" block ending in "~".</summary>
    private string ReceiptText(string title, long? amount, string? rrn, string? authCode, List<string>? extra = null)
    {
        var lines = new List<string> { "ТЕРМИНАЛ-ЗАГЛУШКА", $"Терминал: {_terminalId}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture), title };
        if (amount is { } sum)
            lines.AddRange([$"Сумма: {Rubles(sum)} RUB", $"Карта: {MaskedPan}", $"Код авторизации: {authCode}", $"RRN: {rrn}", "ОДОБРЕНО"]);
        lines.AddRange(extra ?? []);
        var copy = string.Join("\r\n", lines);
        return $"0X01^^{copy}\r\nКопия клиента~0X02^^{copy}\r\nКопия продавца~";
    }

    private static string Rubles(long kopecks) =>
        (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Field 0: whole kopecks ("12399"), or rubles with a point or comma ("123.99").</summary>
    private static long? Kopecks(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var text = raw.Trim().Replace(',', '.');
        if (!text.Contains('.'))
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var whole) ? whole : null;
        return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rubles)
            ? (long)Math.Round(rubles * 100m)
            : null;
    }

    private static byte[] Reply(List<(int Id, string Value)> fields)
    {
        var cp1251 = Encoding.GetEncoding(1251);
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"windows-1251\"?><response>");
        foreach (var (id, value) in fields.OrderBy(f => f.Id))
        {
            // The receipt goes hex-encoded, as the codec's FromHex expects for hex="true".
            if (id == 90)
                xml.Append($"<field id=\"90\" hex=\"true\">{Convert.ToHexString(cp1251.GetBytes(value))}</field>");
            else
                xml.Append($"<field id=\"{id}\">{SecurityElement.Escape(value)}</field>");
        }

        return cp1251.GetBytes(xml.Append("</response>").ToString());
    }

    private static byte[] Error(string code, string description) =>
        Encoding.GetEncoding(1251).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1251\"?><response>" +
            $"<errorcode>{code}</errorcode><errordescription>{SecurityElement.Escape(description)}</errordescription></response>");
}
