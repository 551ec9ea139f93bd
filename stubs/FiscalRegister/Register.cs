// Stand-in for the fiscal register ("Фискат Онлайн"): its state and the methods FiscatDriver calls
// (src/Core/Fiscal/FiscatDriver.cs:71-259, paths and form codes from FiscalDtos.cs:54-68). Money is
// in kopecks, times in Unix seconds. Each reply is {"rc":"SUCCESS","data":{...}} or
// {"rc":"<CODE>","message":"..."}; a busy register answers rc PRINTER_IS_BUSY, which the driver
// retries every 700 ms (FiscatDriver.cs:381-385, Status.cs:335-338).
//
// Kept: shift open/closed, its number and opening time; the last fiscal document number (ФД);
// the receipt number within the shift; every externalId used by openShift, closeShift and
// formReceipt with the document it made (a repeat makes no new document: it answers
// DUPLICATED_EXTERNAL_ID, which the program settles through getFDByExternalID, and carries the
// first document in "data"); cash in the drawer (cash sales add, refunds and cash removals take,
// a Z-report zeroes it); the shift's manual cash operations (additions and removals: the cash
// report lists these alone); the shift's receipt totals; X and Z report numbers. After every
// printed document the next --busy requests are answered "busy".

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EldeVex.Stubs.FiscalRegister;

public sealed record Answer(string Rc, JsonObject? Body);

/// <summary>
/// All fiscal state lives in memory only, so a restart begins again at shift 0 and fiscal document
/// 0 and forgets every externalId. A real register's fiscal storage keeps its documents and
/// counters across power cycles. Nothing here is printed or sent to a fiscal data operator.
/// </summary>
public sealed class Register(int busyAfterPrint, TimeSpan shiftLimit)
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private const string Serial = "0000000000012345";
    private static readonly string[] TaxCodes = ["GENERAL", "SIMPLIFIED1", "SIMPLIFIED2", "SIMPLIFIED3", "SIMPLIFIED4", "SIMPLIFIED5", "SIMPLIFIED6", "SPECIAL"];
    private static readonly string[] Commodities = ["GOODS", "SERVICE", "JOB", "ADVANCE"];

    private static readonly Dictionary<string, string> FormCodes = new()
    {
        ["deviceStatus"] = "DEVICE_STATUS", ["openShift"] = "OPEN_SHIFT", ["closeShift"] = "CLOSE_SHIFT",
        ["formReceipt"] = "RECEIPT", ["getFDByExternalID"] = "PRINT_FD_BY_EXTERNAL_ID", ["getXReport"] = "GET_X_REPORT",
        ["addCash"] = "ADD_CASH", ["removeCash"] = "REMOVE_CASH", ["getShiftCashReport"] = "GET_SHIFT_CASH_REPORT",
        ["openDrawer"] = "OPEN_DRAWER", ["writeCustomLog"] = "WRITE_CUSTOM_LOG",
    };

    private readonly int _busyAfterPrint = busyAfterPrint;
    private readonly TimeSpan _shiftLimit = shiftLimit;
    private readonly long _fnUntil = DateTimeOffset.UtcNow.AddDays(400).ToUnixTimeSeconds();
    private readonly Lock _gate = new();
    private readonly Dictionary<string, JsonObject> _documents = new(StringComparer.Ordinal);
    private readonly List<JsonObject> _cashOperations = new();
    private readonly List<string> _customLog = new();
    private bool _shiftOpen;
    private long _shiftNumber;
    private long _shiftOpenedAt;
    private long _receiptNumber;
    private long _fdNumber;
    private long _drawer;
    private long _incomeCount, _incomeSum, _refundCount, _refundSum;
    private long _xReports, _zReports;
    private int _busyLeft;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public Answer Handle(string method, string text)
    {
        if (!FormCodes.TryGetValue(method, out var formCode))
            return new Answer("404", null);
        lock (_gate)
        {
            // Busy answers are counted in requests, not in time. A client that waits without
            // asking stays "busy" until it has used up the count, whereas a real printer becomes
            // free once the slip is out.
            if (_busyLeft > 0)
            {
                _busyLeft--;
                return Fail("PRINTER_IS_BUSY", "ФР печатает предыдущий документ");
            }

            JsonObject? request;
            try
            {
                request = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                request = null;
            }

            if (request is null)
                return Fail("INVALID_DOC", "тело запроса — не JSON-объект");
            if (Str(request, "formCode") != formCode)
                return Fail("INVALID_DOC", $"formCode должен быть {formCode}");

            var answer = method switch
            {
                "deviceStatus" => Ok(Status()),
                "openShift" => Document(request, "OPEN_SHIFT", OpenShift),
                "closeShift" => Document(request, "CLOSE_SHIFT", CloseShift),
                "formReceipt" => Document(request, "RECEIPT", Receipt),
                "getFDByExternalID" => FindDocument(request),
                "getXReport" => _shiftOpen ? Ok(XReport()) : Fail("SHIFT_MUST_BE_OPENED", "смена закрыта"),
                "addCash" => Cash(request, "addAmount", "MANUAL_ADD"),
                "removeCash" => Cash(request, "removeAmount", "MANUAL_SUB"),
                "getShiftCashReport" => Ok(new JsonObject { ["totalCash"] = _drawer, ["operations"] = Array(_cashOperations) }),
                "openDrawer" => Ok(null),
                _ => CustomLog(request),
            };
            // A printed slip keeps the printer busy for the next requests; FD lookups print only on request.
            if (answer.Rc == "SUCCESS" && (Flag(request, "shouldPrintSlip") ?? method == "formReceipt"))
                _busyLeft = _busyAfterPrint;
            return answer;
        }
    }

    public JsonObject State()
    {
        lock (_gate)
        {
            var state = Status();
            state["receiptNumber"] = _receiptNumber;
            state["xReports"] = _xReports;
            state["zReports"] = _zReports;
            state["report"] = Report();
            state["operations"] = Array(_cashOperations);
            state["externalIds"] = new JsonArray(_documents.Keys.Select(k => (JsonNode)k).ToArray());
            state["customLog"] = new JsonArray(_customLog.Select(m => (JsonNode)m).ToArray());
            return state;
        }
    }

    /// <summary>
    /// Only the shift, the counters, the drawer and the clock change here. Registration data,
    /// serial and storage numbers never change, and the storage lifetime is set once at start. The
    /// queue for the data operator is always 0, and the register always reports itself online,
    /// unblocked, with the cover closed and paper present.
    /// </summary>
    private JsonObject Status() => new()
    {
        ["serialNumber"] = Serial, ["model"] = "Фискат Онлайн (заглушка)", ["revision"] = "1.0",
        ["registered"] = true, ["blocked"] = false, ["reasonForBlocking"] = "",
        ["shiftStatus"] = _shiftOpen, ["shiftNumber"] = _shiftNumber, ["fdNumber"] = _fdNumber,
        ["fnNumber"] = "9999078900012345", ["fnLifetime"] = _fnUntil, ["fnLifetimeInDays"] = (_fnUntil - Now) / 86400,
        ["queueCount"] = 0, ["onlineStatus"] = true, ["exchangeBalance"] = _drawer,
        ["shiftOpeningTime"] = _shiftOpen ? _shiftOpenedAt : 0,
        ["shiftExpirationTime"] = _shiftOpen ? _shiftOpenedAt + (long)_shiftLimit.TotalSeconds : 0,
        ["isCoverOpenned"] = false, ["isPaperPresent"] = true, ["timestamp"] = Now,
        ["registrationInformation"] = new JsonObject
        {
            ["taxCode"] = new JsonArray(TaxCodes.Select(c => (JsonNode)c).ToArray()),
            ["commodityCode"] = new JsonArray(Commodities.Select(c => (JsonNode)c).ToArray()),
            ["orgName"] = "ООО «Заглушка»", ["inn"] = "7700000000", ["regNumber"] = "0000000001012345",
        },
    };

    /// <summary>A fiscal document keyed by externalId: a known key makes no new document.</summary>
    private Answer Document(JsonObject request, string formCode, Func<JsonObject, Answer> make)
    {
        var externalId = Str(request, "externalId");
        if (externalId is null || externalId.Length is 0 or > 36 || externalId.Any(c => c is < '!' or > '~'))
            return Fail("INVALID_DOC", "externalId — непустая строка ASCII до 36 знаков");
        if (_documents.TryGetValue(externalId, out var first))
        {
            var repeat = Fail("DUPLICATED_EXTERNAL_ID", $"документ с externalId {externalId} уже есть: ФД {first["fdNumber"]}");
            repeat.Body!["data"] = first.DeepClone();
            return repeat;
        }

        var answer = make(request);
        if (answer.Rc != "SUCCESS")
            return answer;
        var data = (JsonObject)answer.Body!["data"]!;
        _fdNumber++;
        data["fdNumber"] = _fdNumber;
        data["fpd"] = Fpd(_fdNumber, externalId);
        data["onlineStatus"] = true;
        data["shiftNumber"] = _shiftNumber;
        var stored = (JsonObject)data.DeepClone();
        stored["formCode"] = formCode;
        stored["externalId"] = externalId;
        _documents[externalId] = stored;
        return answer;
    }

    private Answer OpenShift(JsonObject request)
    {
        if (_shiftOpen)
            return Fail("SHIFT_MUST_BE_CLOSED", "смена уже открыта");
        _shiftOpen = true;
        _shiftNumber++;
        _shiftOpenedAt = Now;
        _receiptNumber = 0;
        _incomeCount = _incomeSum = _refundCount = _refundSum = 0;
        _cashOperations.Clear();
        return Ok(new JsonObject());
    }

    private Answer CloseShift(JsonObject request)
    {
        if (!_shiftOpen)
            return Fail("SHIFT_MUST_BE_OPENED", "смена не открыта");
        _zReports++;
        var report = Report();
        report["zReportNumber"] = _zReports;
        report["cashInDrawer"] = _drawer;
        _shiftOpen = false;
        _drawer = 0;
        return Ok(new JsonObject { ["report"] = report });
    }

    private Answer Receipt(JsonObject request)
    {
        if (!_shiftOpen)
            return Fail("SHIFT_MUST_BE_OPENED", "смена не открыта");
        if (Now - _shiftOpenedAt >= (long)_shiftLimit.TotalSeconds)
            return Fail("SHIFT_TOO_LONG", "смена открыта дольше допустимого");

        var type = Str(request, "operationType");
        if (type is not ("INCOME" or "REVERT_INCOME"))
            return Fail("INVALID_DOC", "operationType — INCOME или REVERT_INCOME");
        if (Str(request, "taxType") is not { } taxType || !TaxCodes.Contains(taxType))
            return Fail("INVALID_DOC", "taxType не из регистрации ФР");
        if (request["products"] is not JsonArray { Count: > 0 } products)
            return Fail("INVALID_DOC", "нет позиций (products)");
        long total = 0;
        foreach (var item in products)
        {
            if (item is not JsonObject product || Str(product, "name") is not { Length: > 0 } name
                || Encoding.UTF8.GetByteCount(name) > 128
                || Whole(product, "price") is not >= 0 || Whole(product, "quantity") is not > 0
                || Whole(product, "sum") is not { } sum || sum < 0
                || Str(product, "commodity") is not { } commodity || !Commodities.Contains(commodity))
                return Fail("INVALID_DOC", "позиция без name/price/quantity/sum/commodity");
            total += sum;
        }

        var receiptSum = Whole(request, "receiptSum");
        var cash = Whole(request, "receiptCash") ?? 0;
        var nonCash = Whole(request, "receiptNonCash") ?? 0;
        var change = Whole(request, "cashChangeAmount") ?? 0;
        if (receiptSum != total)
            return Fail("INVALID_DOC", $"receiptSum {receiptSum} не равен сумме позиций {total}");
        if (cash < 0 || nonCash < 0 || change < 0 || cash + nonCash != receiptSum || (change > 0 && cash == 0))
            return Fail("INVALID_DOC", "receiptCash + receiptNonCash должны дать receiptSum");
        if (type == "REVERT_INCOME" && cash > _drawer)
            return Fail("CASH_NOT_ENOUGH", $"в кассе {_drawer}, к выдаче {cash}");

        _receiptNumber++;
        if (type == "INCOME")
        {
            _incomeCount++;
            _incomeSum += total;
            _drawer += cash;
        }
        else
        {
            _refundCount++;
            _refundSum += total;
            _drawer -= cash;
        }

        return Ok(new JsonObject { ["receiptNumber"] = _receiptNumber });
    }

    private Answer FindDocument(JsonObject request)
    {
        var externalId = Str(request, "externalId") ?? "";
        return _documents.TryGetValue(externalId, out var document)
            ? Ok((JsonObject)document.DeepClone())
            : Fail("FD_NOT_FOUND", $"документ с externalId {externalId} не найден");
    }

    private JsonObject XReport()
    {
        _xReports++;
        var report = Report();
        report["xReportNumber"] = _xReports;
        report["cashInDrawer"] = _drawer;
        return report;
    }

    private JsonObject Report() => new()
    {
        ["shiftNumber"] = _shiftNumber,
        ["totalReceiptCount"] = _incomeCount + _refundCount,
        ["receiptsInfo"] = new JsonArray(
            new JsonObject { ["type"] = "INCOME", ["count"] = _incomeCount, ["amount"] = _incomeSum },
            new JsonObject { ["type"] = "REVERT_INCOME", ["count"] = _refundCount, ["amount"] = _refundSum }),
    };

    private Answer Cash(JsonObject request, string field, string operation)
    {
        var amount = Whole(request, field) ?? 0;
        if (amount <= 0)
            return Fail("INVALID_DOC", $"{field} должна быть больше нуля");
        if (!_shiftOpen)
            return Fail("SHIFT_MUST_BE_OPENED", "смена не открыта");
        if (operation == "MANUAL_SUB" && amount > _drawer)
            return Fail("BALANCE_IS_NEGATIVE", $"в кассе {_drawer}, изъять {amount} нельзя");
        _drawer += operation == "MANUAL_ADD" ? amount : -amount;
        _cashOperations.Add(new JsonObject { ["operation"] = operation, ["amount"] = amount, ["timestamp"] = Now });
        return Ok(null);
    }

    private Answer CustomLog(JsonObject request)
    {
        var message = Str(request, "message") ?? "";
        if (Encoding.UTF8.GetByteCount(message) > 1024)
            return Fail("INVALID_DOC", "message длиннее 1024 байт");
        _customLog.Add(message);
        Console.WriteLine($"fiscal register stand-in: log: {message}");
        return Ok(null);
    }

    /// <summary>
    /// The fiscal sign here is the first four bytes of a SHA-256 digest of the serial, the document
    /// number and the externalId, so it is fully determined by those three values. On a real
    /// register the fiscal storage signs the document with its own key, and the sign cannot be
    /// derived from these fields.
    /// </summary>
    private static string Fpd(long fdNumber, string externalId)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{Serial}|{fdNumber}|{externalId}"));
        return BitConverter.ToUInt32(digest, 0).ToString(CultureInfo.InvariantCulture);
    }

    private static Answer Ok(JsonObject? data)
    {
        var body = new JsonObject { ["rc"] = "SUCCESS" };
        if (data is not null)
            body["data"] = data;
        return new Answer("SUCCESS", body);
    }

    private static Answer Fail(string rc, string message) => new(rc, new JsonObject { ["rc"] = rc, ["message"] = message });

    private static JsonArray Array(List<JsonObject> items) => new(items.Select(i => (JsonNode)i.DeepClone()).ToArray());

    private static string? Str(JsonObject obj, string name) =>
        obj[name] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    private static bool? Flag(JsonObject obj, string name) => obj[name]?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>A whole number sent as a JSON number or a numeric string.</summary>
    private static long? Whole(JsonObject obj, string name) => obj[name] is JsonValue value
        && long.TryParse(value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString(),
            NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)
        ? whole
        : null;
}
