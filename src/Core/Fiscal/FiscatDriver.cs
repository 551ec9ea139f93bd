/*
 * Turns each fiscal-register operation into a JSON body, posts it over HTTP to one device, and
 * reduces the reply to an outcome: a parsed value, a rejection carrying the device's rc code and
 * message, or a no-answer failure. Public operations build their fields, SendAsync puts formCode
 * in front, SendBodyAsync serializes the body and waits on a semaphore keyed by address and shared
 * by every driver in the process, and SendLockedAsync keeps posting while the device reports busy,
 * within a time budget. Interpret classifies transport errors, HTTP status and the busy rc.
 * OnSuccess, OnDone or FindByExternalIdAsync then classify the final rc. Parsers build result
 * records from the data object and deep-clone any JSON they keep.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using EldeVex.Core.Services;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Клиент ФР «Фискат Онлайн»: HTTP-вызовы внешнего устройства.
///
/// Драйвер не решает, ЧТО делать с отказом: он возвращает <see cref="FiscatOutcome{T}"/> — успех или отказ.
/// Решение «повторить или показать кассиру как есть» принадлежит вызывающему.
///
/// Один экземпляр = один ФР и один адрес (<see cref="Address"/>). Разные ФР не делят замок, но на одном
/// аппарате вызовы сериализуются (<see cref="Lanes"/>); пока ФР занят, драйвер повторяет вызов в пределах бюджета.
/// </summary>
public sealed class FiscatDriver
{
    /// <summary>
    /// Category tag passed to every AppLog call made by this driver.
    /// </summary>
    private const string Log = "fiscal";

    /// <summary>
    /// Trimmed but kept in its original case, because it is the host actually connected to; only
    /// Address is lowercased.
    /// </summary>
    private readonly string _host;
    private readonly int _port;
    private readonly FiscatTiming _timing;
    /// <summary>Очередь вызовов этого ФР: по адресу — один ФР, несколько ФР на машине = разные очереди.</summary>
    private readonly SemaphoreSlim _lane;

    /// <summary>
    /// Static, so it is shared across all driver instances in the process and keyed by Address. Two
    /// drivers whose hosts differ only in case or surrounding spaces get the same semaphore.
    /// Entries are added and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Lanes = new(StringComparer.Ordinal);

    public FiscatDriver(string host, int port = FiscatProtocol.DefaultPort, FiscatTiming? timing = null)
    {
        _host = host.Trim();
        _port = port;
        _timing = timing ?? new FiscatTiming();
        // Runs before the lane is registered, so if the timing does not pass validation, no
        // semaphore is created for this address.
        _timing.Validate();
        // Receives the untrimmed host; AddressOf trims and lowercases it itself.
        Address = AddressOf(host, port);
        // A semaphore with count 1 and maximum 1 acts as a mutex for this address. The static
        // lambda captures nothing and only runs when the address is new.
        _lane = Lanes.GetOrAdd(Address, static _ => new SemaphoreSlim(1, 1));
    }

    public FiscatDriver(FiscalDeviceProfile profile, FiscatTiming? timing = null)
        : this(profile.Host, profile.Port, timing)
    {
    }

    /// <summary>Адрес ФР «хост:порт»; хост приводится к нижнему регистру, он же — ключ очереди.</summary>
    public string Address { get; }

    public static string AddressOf(string host, int port)
    {
        // Example: host " Fiscat.Local " with port 5555 gives "fiscat.local:5555". Invariant
        // culture keeps the port as plain digits under any current culture.
        return host.Trim().ToLowerInvariant() + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Exactly one of Root and Failure is set: Interpret and the busy path in SendLockedAsync never
    /// fill both. Consumers therefore read Root with ! once Failure is null.
    /// </summary>
    private readonly record struct Exchange(JsonObject? Root, FiscatNoAnswer? Failure);

    /// <summary>
    /// Code is 0 when Error is set. RequestStarted is what lets MapFailure tell an unreachable
    /// device from a failure after the request went out.
    /// </summary>
    private readonly record struct Raw(int Code, byte[]? Body, Exception? Error, bool RequestStarted);

    // -------------------------------------------------- запросы

    /// <summary>Получение состояния ФР.</summary>
    /// <param name="print">Печатать на чековой ленте отчёт о состоянии ФР.</param>
    public async Task<FiscatOutcome<FiscalStatus>> StatusAsync(bool print = false, CancellationToken ct = default)
    {
        // quick selects the shorter status read timeout instead of the document timeout.
        Exchange answer = await SendAsync(FiscatMethod.DeviceStatus, quick: true, new JsonObject
        {
            ["shouldPrintSlip"] = print,
        }, ct).ConfigureAwait(false);
        // If the reply has no data object, the parser yields null and OnSuccess reports a bad
        // response rather than an empty status.
        return OnSuccess(answer, static root => FiscatJson.Obj(root, "data") is { } data ? ParseStatus(data) : null);
    }

    /// <summary>Открытие смены.</summary>
    public async Task<FiscatOutcome<FiscalDocRef>> OpenShiftAsync(
        string? cashier,
        string externalId,
        bool print = true,
        CancellationToken ct = default)
    {
        // Throws ArgumentException before anything is sent, so an invalid id never takes the lane
        // or reaches the device.
        RequireExternalId(externalId);
        Exchange answer = await SendAsync(FiscatMethod.OpenShift, quick: false, new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["cashier"] = FiscatProtocol.CashierName(cashier),
            ["externalId"] = externalId,
        }, ct).ConfigureAwait(false);
        return OnSuccess(answer, static root => FiscatJson.Obj(root, "data") is { } data ? ParseDocRef(data) : null);
    }

    /// <summary>Закрытие смены; отчёт из ответа ФР отдаётся вместе с документом.</summary>
    public async Task<FiscatOutcome<FiscalShiftClose>> CloseShiftAsync(
        string? cashier,
        string externalId,
        bool print = true,
        string? customMessage = null,
        bool printZeroData = false,
        CancellationToken ct = default)
    {
        RequireExternalId(externalId);
        var body = new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["cashier"] = FiscatProtocol.CashierName(cashier),
            ["externalId"] = externalId,
        };
        // The customMessage key is left out entirely when the message is null or empty, rather
        // than sent as a blank value.
        if (!string.IsNullOrEmpty(customMessage))
        {
            body["customMessage"] = customMessage;
        }

        // Unlike customMessage, printZeroData is always sent, false by default.
        body["printZeroData"] = printZeroData;
        Exchange answer = await SendAsync(FiscatMethod.CloseShift, quick: false, body, ct).ConfigureAwait(false);
        // A reply without a document reference becomes a bad response in OnSuccess. The report is
        // optional and is deep-cloned, because a JsonNode can belong to only one parent and the
        // original still sits inside the response tree.
        return OnSuccess(answer, static root =>
        {
            JsonObject? data = FiscatJson.Obj(root, "data");
            FiscalDocRef? doc = data is null ? null : ParseDocRef(data);
            return doc is null
                ? null
                : new FiscalShiftClose(doc, FiscatJson.Obj(data!, "report") is { } report ? (JsonObject)report.DeepClone() : null);
        });
    }

    /// <summary>
    /// Печать фискального документа: документ кладётся в тело как есть, имена позиций обрезаются по длине.
    /// </summary>
    public async Task<FiscatOutcome<FiscalDocRef>> ReceiptAsync(JsonObject document, CancellationToken ct = default)
    {
        // Goes straight to SendBodyAsync because NormalizeReceipt already puts formCode in the
        // body. NormalizeReceipt can throw ArgumentException on the externalId before the lane is
        // taken.
        Exchange answer = await SendBodyAsync(FiscatMethod.Receipt, quick: false, NormalizeReceipt(document), ct).ConfigureAwait(false);
        return OnSuccess(answer, static root => FiscatJson.Obj(root, "data") is { } data ? ParseDocRef(data) : null);
    }

    /// <summary>
    /// Запрос наличия фискального документа по идентификатору внешнего устройства: найден / не найден / не спрошен.
    /// </summary>
    public async Task<FiscatOutcome<FiscalFoundDocument?>> FindByExternalIdAsync(
        string externalId,
        bool print = false,
        CancellationToken ct = default)
    {
        RequireExternalId(externalId);
        // Printing the found document turns quick off, so the longer document read timeout
        // applies.
        Exchange answer = await SendAsync(FiscatMethod.FdByExternalId, quick: !print, new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["externalId"] = externalId,
        }, ct).ConfigureAwait(false);
        if (answer.Failure is { } noAnswer)
        {
            // A no-answer failure converts implicitly into the outcome and is passed through
            // unchanged.
            return noAnswer;
        }

        JsonObject root = answer.Root!;
        string? rc = FiscatJson.Str(root, "rc");
        // A not-found answer is a successful outcome with a null value, which the caller can tell
        // apart from the no-answer failure returned above.
        if (rc == "FD_NOT_FOUND")
        {
            return FiscatOutcome<FiscalFoundDocument?>.Success(null); // ответ получен, и ответ равен «не найден»
        }

        // Unlike OnSuccess, a missing rc is not treated as a bad response here; parsing decides,
        // and it still requires fdNumber and fpd.
        if (rc != null && rc != "SUCCESS")
        {
            return new FiscatRejected(rc, FiscatJson.Str(root, "message"));
        }

        // Reads the data object if the reply has one; otherwise the reply root itself is taken as
        // the document.
        return ParseFoundDocument(FiscatJson.Obj(root, "data") ?? root, externalId);
    }

    /// <summary>X-отчёт по смене.</summary>
    /// <param name="print">shouldPrintSlip.</param>
    public async Task<FiscatOutcome<JsonObject>> XReportAsync(bool print = true, bool printZeroData = false,
        CancellationToken ct = default)
    {
        Exchange answer = await SendAsync(FiscatMethod.XReport, quick: false, new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["printZeroData"] = printZeroData,
        }, ct).ConfigureAwait(false);
        // The data object is cloned so the returned report does not stay attached to the response
        // tree.
        return OnSuccess(answer, root => FiscatJson.Obj(root, "data") is { } data ? (JsonObject)data.DeepClone() : null);
    }

    /// <summary>Внесение наличных в кассу.</summary>
    public async Task<FiscatOutcome<bool>> AddCashAsync(long amount, bool print = true, CancellationToken ct = default)
    {
        // Zero and negative amounts throw before any request is built, so nothing reaches the
        // device.
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Сумма внесения должна быть больше нуля");
        }

        Exchange answer = await SendAsync(FiscatMethod.AddCash, quick: false, new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["addAmount"] = amount,
        }, ct).ConfigureAwait(false);
        return OnDone(answer);
    }

    /// <summary>Выемка наличных.</summary>
    public async Task<FiscatOutcome<bool>> RemoveCashAsync(long amount, bool print = true, CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Сумма изъятия должна быть больше нуля");
        }

        Exchange answer = await SendAsync(FiscatMethod.RemoveCash, quick: false, new JsonObject
        {
            ["shouldPrintSlip"] = print,
            ["removeAmount"] = amount,
        }, ct).ConfigureAwait(false);
        return OnDone(answer);
    }

    /// <summary>Кассовый отчёт: наличность в кассе и операции с ней.</summary>
    public async Task<FiscatOutcome<FiscalCashReport>> CashReportAsync(bool print = false, CancellationToken ct = default)
    {
        Exchange answer = await SendAsync(FiscatMethod.ShiftCashReport, quick: false, new JsonObject
        {
            ["shouldPrintSlip"] = print,
        }, ct).ConfigureAwait(false);
        return OnSuccess(answer, static root => FiscatJson.Obj(root, "data") is { } data ? ParseCashReport(data) : null);
    }

    /// <summary>Открытие денежного ящика.</summary>
    public async Task<FiscatOutcome<bool>> OpenDrawerAsync(CancellationToken ct = default)
    {
        // The body carries only formCode, which SendAsync adds.
        Exchange answer = await SendAsync(FiscatMethod.OpenDrawer, quick: true, new JsonObject(), ct).ConfigureAwait(false);
        return OnDone(answer);
    }

    /// <summary>Запись сообщения в журнал внешнего устройства; сообщение — до 1024 байт.</summary>
    public async Task<FiscatOutcome<bool>> WriteLogAsync(string message, CancellationToken ct = default)
    {
        // The limit is counted in UTF-8 bytes, not in characters.
        Exchange answer = await SendAsync(FiscatMethod.WriteCustomLog, quick: true, new JsonObject
        {
            ["message"] = FiscatProtocol.TruncateUtf8(message, FiscatProtocol.CustomLogMaxBytes),
        }, ct).ConfigureAwait(false);
        return OnDone(answer);
    }

    // --------------------------------------------------------------- сеанс

    /// <summary>Тело запроса: код формы метода и переданные поля.</summary>
    private Task<Exchange> SendAsync(FiscatMethod method, bool quick, JsonObject fields, CancellationToken ct)
    {
        // formCode goes first. A field named formCode in fields would overwrite it, but no caller
        // in this class passes one.
        var body = new JsonObject { ["formCode"] = method.FormCode };
        foreach ((string key, JsonNode? value) in fields)
        {
            // Each value is deep-cloned because its node already has fields as its parent, and
            // System.Text.Json refuses to attach a node that has a parent to a second object.
            body[key] = value?.DeepClone();
        }

        return SendBodyAsync(method, quick, body, ct);
    }

    /// <summary>Отправка тела в очереди этого ФР: вызовы одного аппарата идут по одному.</summary>
    private async Task<Exchange> SendBodyAsync(FiscatMethod method, bool quick, JsonObject body, CancellationToken ct)
    {
        // Serialization happens before waiting for the lane, so the semaphore is held only for the
        // network exchange.
        byte[] payload = Encoding.UTF8.GetBytes(FiscatJson.Text(body));

        int readTimeoutMs = quick ? _timing.StatusReadTimeoutMs : _timing.DocumentReadTimeoutMs;

        // Used only to build the log label, for example the method path followed by the id in
        // square brackets.
        string? externalId = FiscatJson.Str(body, "externalId");
        string label = string.IsNullOrEmpty(externalId) ? method.Path : method.Path + " [" + externalId + "]";

        // If ct is cancelled while waiting, WaitAsync throws before the try is entered. That keeps
        // Release from running without a matching acquire.
        await _lane.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await SendLockedAsync(method, payload, readTimeoutMs, label, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, including cancellation thrown from the retry delay or from
            // PostAsync, so one failed call cannot block later calls to the same device.
            _lane.Release();
        }
    }

    private async Task<Exchange> SendLockedAsync(FiscatMethod method, byte[] payload, int readTimeoutMs, string label,
        CancellationToken ct)
    {
        AppLog.Info(Log, $"ФР → {label} ({Address})");
        long started = Stopwatch.GetTimestamp();

        // Бюджет ожидания считается от первого ответа «занят».
        long busySince = -1;
        // Each pass makes one POST. The loop ends on any non-busy result or once the busy budget
        // is spent. Cancellation propagates out as an exception.
        while (true)
        {
            Raw raw = await PostAsync(method, payload, readTimeoutMs, ct).ConfigureAwait(false);
            // A null result means the device reported busy and the call may be repeated.
            Exchange? exchange = Interpret(raw, readTimeoutMs);
            if (exchange is { } result)
            {
                // Measured from before the first attempt, so it includes every busy retry and
                // delay.
                long elapsed = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (result.Failure is { } failure)
                {
                    AppLog.Warn(Log, $"ФР ✕ {label}: {FiscatNoAnswerKinds.Code(failure.Kind)} — {failure.Detail}, {elapsed} мс");
                }
                else
                {
                    AppLog.Info(Log, $"ФР ← {label}: {FiscatJson.Str(result.Root!, "rc") ?? "документ"}, {elapsed} мс");
                }

                return result;
            }

            // ФР занят: короткая пауза и повтор в оставшемся бюджете ожидания.
            long now = Stopwatch.GetTimestamp();
            // Set on the first busy reply only. The duration of the first POST before that reply
            // does not count against the budget.
            busySince = busySince < 0 ? now : busySince;
            // Checks whether the next delay would cross the budget and gives up without sleeping
            // if so. Example: budget 10000 ms, delay 500 ms, busy for 9600 ms: 9600 + 500 = 10100
            // > 10000, so a Busy failure is returned now.
            if ((long)Stopwatch.GetElapsedTime(busySince, now).TotalMilliseconds + _timing.BusyRetryDelayMs
                > _timing.BusyRetryBudgetMs)
            {
                // The seconds in the message use integer division, so a 2500 ms budget is shown as
                // 2.
                var busy = new FiscatNoAnswer(FiscatNoAnswerKind.Busy,
                    "ФР занят дольше " + (_timing.BusyRetryBudgetMs / 1000).ToString(CultureInfo.InvariantCulture) + " с",
                    false);
                AppLog.Warn(Log, $"ФР ✕ {label}: {busy.Detail}");
                return new Exchange(null, busy);
            }

            // Passing ct makes cancellation interrupt the pause; the finally in SendBodyAsync then
            // releases the lane.
            await Task.Delay(_timing.BusyRetryDelayMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ответ, до которого дошёл сеанс, либо <c>null</c>, когда ФР занят (HTTP 429/503 или rc PRINTER_IS_BUSY)
    /// и вызов можно повторить.
    /// </summary>
    private Exchange? Interpret(Raw raw, int readTimeoutMs)
    {
        if (raw.Error is { } error)
        {
            // A transport error wins over everything else; MapFailure decides between unreachable,
            // timeout, bad response and dropped connection.
            return new Exchange(null, MapFailure(error, raw.RequestStarted, Address, readTimeoutMs));
        }

        // Both statuses are treated as busy and retried by the caller loop, not reported as
        // failures.
        if (raw.Code is 429 or 503)
        {
            return null;
        }

        if (raw.Code is < 200 or > 299)
        {
            var detail = $"по адресу {Address} отвечает не ФР: HTTP {raw.Code.ToString(CultureInfo.InvariantCulture)}";
            // Any other non-2xx status counts as a protocol failure. The third argument is true
            // only for codes 500 and above.
            return new Exchange(null, new FiscatNoAnswer(FiscatNoAnswerKind.DeviceProtocolFailure, detail, raw.Code >= 500));
        }

        // A null body is parsed as an empty byte array rather than passed as null.
        JsonObject? body = FiscatJson.ParseObject(raw.Body ?? []);
        if (body is null)
        {
            return new Exchange(null, BadResponse($"ответ с адреса {Address} не разобран: это не JSON протокола"));
        }

        // A busy rc inside a 2xx reply is retried exactly like HTTP 429 or 503.
        if (FiscatJson.Str(body, "rc") == "PRINTER_IS_BUSY")
        {
            return null;
        }

        // Every other reply, even one without rc, is handed back as is; judging rc is left to
        // OnSuccess, OnDone or FindByExternalIdAsync.
        return new Exchange(body, null);
    }

    /// <summary>Один обмен с ФР.</summary>
    private async Task<Raw> PostAsync(FiscatMethod method, byte[] payload, int responseTimeoutMs, CancellationToken ct)
    {
        try
        {
            // Connect and write timeouts come from the timing settings. The response timeout is
            // chosen per call by quick.
            FiscatHttp.Response answer = await FiscatHttp.PostAsync(_host, _port, Address, "/api/" + method.Path, payload,
                TimeSpan.FromMilliseconds(_timing.ConnectTimeoutMs),
                TimeSpan.FromMilliseconds(_timing.WriteTimeoutMs),
                TimeSpan.FromMilliseconds(responseTimeoutMs),
                ct).ConfigureAwait(false);
            // Any HTTP status, even an error status, means the request reached the device, so
            // RequestStarted is true.
            return new Raw(answer.Status, answer.Body, null, RequestStarted: true);
        }
        catch (FiscatHttp.ExchangeException ex)
        {
            // The exchange exception carries both the underlying error and whether the request had
            // already started.
            return new Raw(0, null, ex.Error, ex.RequestStarted);
        }
        catch (OperationCanceledException)
        {
            throw; // отмена задачи — наверх, не маскируется отказом адреса
        }
        catch (Exception ex)
        {
            // Any other exception is wrapped in a plain IOException and marked as started.
            // MapFailure therefore classifies it as a dropped connection.
            return new Raw(0, null, new IOException(ex.ToString(), ex), RequestStarted: true);
        }
    }

    /// <summary>Ответ ФР — SUCCESS с данными либо отказ с кодом rc.</summary>
    private static FiscatOutcome<T> OnSuccess<T>(Exchange exchange, Func<JsonObject, T?> parse) where T : class
    {
        // Example: {"rc":"SUCCESS"} with no data makes parse return null and yields a bad
        // response. A missing rc is also a bad response, and any other rc becomes a rejection with
        // the device message.
        if (exchange.Failure is { } noAnswer)
        {
            return noAnswer;
        }

        JsonObject root = exchange.Root!;
        string? rc = FiscatJson.Str(root, "rc");
        if (rc is null)
        {
            return BadResponse("в ответе ФР нет поля rc");
        }

        if (rc != "SUCCESS")
        {
            return new FiscatRejected(rc, FiscatJson.Str(root, "message"));
        }

        T? value = parse(root);
        return value is null
            ? BadResponse("ФР ответил SUCCESS, но данных в ответе нет")
            : FiscatOutcome<T>.Success(value);
    }

    /// <summary>
    /// Same rc handling as OnSuccess, but no data is required: SUCCESS alone gives Success(true).
    /// </summary>
    private static FiscatOutcome<bool> OnDone(Exchange exchange)
    {
        if (exchange.Failure is { } noAnswer)
        {
            return noAnswer;
        }

        JsonObject root = exchange.Root!;
        string? rc = FiscatJson.Str(root, "rc");
        if (rc is null)
        {
            return BadResponse("в ответе ФР нет поля rc");
        }

        return rc == "SUCCESS"
            ? FiscatOutcome<bool>.Success(true)
            : new FiscatRejected(rc, FiscatJson.Str(root, "message"));
    }

    // ----------------------------------------------------- разбор полей ответов

    /// <summary>Найденный документ: номер и фискальный признак обязательны.</summary>
    private static FiscatOutcome<FiscalFoundDocument?> ParseFoundDocument(JsonObject doc, string askedExternalId)
    {
        long? fdNumber = FiscatJson.Whole(doc, "fdNumber");
        string? fpd = FiscatJson.Str(doc, "fpd");
        // Both fields are required; if either is missing, the whole answer counts as a bad
        // response rather than a not-found.
        if (fdNumber is null || fpd is null)
        {
            return BadResponse("в ответе на поиск документа нет номера или фискального признака");
        }

        string? sentBack = FiscatJson.Str(doc, "externalId");
        // An absent or empty echoed id is accepted. Only a different non-empty id is refused.
        if (!string.IsNullOrEmpty(sentBack) && sentBack != askedExternalId)
        {
            return BadResponse("ФР вернул документ с другим внешним идентификатором");
        }

        // formCode defaults to an empty string, and the full document is cloned so the result
        // keeps no link to the response.
        return FiscatOutcome<FiscalFoundDocument?>.Success(new FiscalFoundDocument(
            FiscatJson.Str(doc, "formCode") ?? string.Empty,
            fdNumber.Value,
            fpd,
            FiscatJson.Whole(doc, "shiftNumber"),
            FiscatJson.Whole(doc, "receiptNumber"),
            (JsonObject)doc.DeepClone()));
    }

    private static void RequireExternalId(string externalId)
    {
        // Throws ArgumentException. Every caller invokes this before any I/O, so an invalid id
        // never takes the lane.
        if (!FiscatProtocol.IsValidExternalId(externalId))
        {
            throw new ArgumentException("Внешний идентификатор для ФР — непустая строка ASCII до 36 знаков");
        }
    }

    /// <summary>
    /// Every bad response built here passes true as the third argument.
    /// </summary>
    private static FiscatNoAnswer BadResponse(string detail)
        => new(FiscatNoAnswerKind.BadResponse, detail, true);

    // ----------------------------------------------------- отказы сеанса

    /// <summary>Отказ сеанса: до начала запроса — ФР недоступен, после — таймаут, сбой разбора или обрыв связи.</summary>
    internal static FiscatNoAnswer MapFailure(Exception error, bool requestStarted, string address, int readTimeoutMs)
    {
        // A failure before the request started means the device was never reached.
        if (!requestStarted)
        {
            return new FiscatNoAnswer(FiscatNoAnswerKind.Unreachable,
                $"ФР не отвечает по адресу {address} ({Reason(error)})", false);
        }

        if (error is FiscatHttp.TimeoutException)
        {
            // The seconds come from integer division, so 1500 ms is shown as 1.
            return new FiscatNoAnswer(FiscatNoAnswerKind.Timeout,
                "ФР не ответил за " + (readTimeoutMs / 1000).ToString(CultureInfo.InvariantCulture) + " с",
                true);
        }

        if (error is FiscatHttp.ProtocolException)
        {
            return BadResponse($"ответ с адреса {address} не разобран: {error.Message}");
        }

        // Any remaining error after the request started is reported as a dropped connection.
        return new FiscatNoAnswer(FiscatNoAnswerKind.Dropped,
            "связь с ФР оборвалась (" + Reason(error) + ")", true);
    }

    /// <summary>
    /// Falls back to the exception type name when the message is empty or whitespace.
    /// </summary>
    private static string Reason(Exception error) => string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : error.Message;

    // --------------------------------------------------------------- форма запросов

    /// <summary>
    /// Копия документа для отправки: <c>formCode</c> — код чека, <c>shouldPrintSlip</c> по умолчанию <c>true</c>,
    /// имена позиций обрезаются. Ни одна из ссылок новой записи не связана с <paramref name="document"/>.
    /// </summary>
    internal static JsonObject NormalizeReceipt(JsonObject document)
    {
        // A missing externalId is checked as an empty string, so it fails validation and throws.
        RequireExternalId(FiscatJson.Str(document, "externalId") ?? string.Empty);

        // The flag is added when the key is absent or explicitly null. A present non-null value is
        // copied as is, in document order.
        bool addPrintFlag = !document.TryGetPropertyValue("shouldPrintSlip", out JsonNode? printNode) || printNode is null;
        // The resulting key order is formCode, then the added shouldPrintSlip if any, then the
        // document's keys in their order.
        var body = new JsonObject { ["formCode"] = FiscatMethod.Receipt.FormCode };
        if (addPrintFlag)
        {
            body["shouldPrintSlip"] = true;
        }

        foreach ((string key, JsonNode? value) in document)
        {
            // The document's own formCode is always dropped in favour of the receipt code. A null
            // shouldPrintSlip is dropped because true was already written.
            if (key == "formCode" || (key == "shouldPrintSlip" && addPrintFlag))
            {
                continue;
            }

            // Only an array under products is rewritten. Object elements get their name cut, and
            // other elements are deep-cloned unchanged. A products value that is not an array is
            // cloned like any other key.
            if (key == "products" && value is JsonArray producesArray)
            {
                var products = new JsonArray();
                foreach (JsonNode? product in producesArray)
                {
                    products.Add(product is JsonObject single ? CutProductName(single) : product?.DeepClone());
                }

                body[key] = products;
            }
            else
            {
                body[key] = value?.DeepClone();
            }
        }

        return body;
    }

    /// <summary>Ограничение поля name позиции — до 128 байт.</summary>
    private static JsonObject CutProductName(JsonObject product)
    {
        // The clone is made first, so the caller's product object is never modified.
        var copy = (JsonObject)product.DeepClone();
        string? name = FiscatJson.StrictString(product, "name");
        if (name is null)
        {
            return copy; // нет или не строка — ФР откажет входными данными, не скрываем дефект формы
        }

        string cut = FiscatProtocol.TruncateUtf8(name, FiscatProtocol.ProductNameMaxBytes);
        // The copy is only written to when truncation actually shortened the name.
        if (cut != name)
        {
            copy["name"] = cut;
        }

        return copy;
    }

    // -------------------------------------------------------------------- ответы

    private static FiscalStatus ParseStatus(JsonObject data)
    {
        // Registration data is optional; without it the code lists are empty and the organisation
        // fields are null.
        JsonObject? reg = FiscatJson.Obj(data, "registrationInformation");
        // Zero or negative opening times are treated as absent, which also affects ShiftOpen
        // below.
        long? shiftOpening = Positive(FiscatJson.Whole(data, "shiftOpeningTime"));

        // Missing flags take fixed defaults: registered, online and paper present default to true,
        // while blocked and cover open default to false. A missing queue count becomes 0.
        return new FiscalStatus
        {
            SerialNumber = FiscatJson.Str(data, "serialNumber") ?? string.Empty,
            Model = FiscatJson.Str(data, "model") ?? string.Empty,
            Revision = FiscatJson.Str(data, "revision") ?? string.Empty,

            Registered = FiscatJson.Flag(data, "registered") ?? true,
            Blocked = FiscatJson.Flag(data, "blocked") ?? false,
            ReasonForBlocking = NotBlank(FiscatJson.Str(data, "reasonForBlocking")),

            // Нет поля статуса смены — смена считается открытой, если известно время её открытия.
            ShiftOpen = FiscatJson.Flag(data, "shiftStatus") is { } shift
                ? shift
                : shiftOpening is not null,

            ShiftNumber = FiscatJson.Whole(data, "shiftNumber"),
            LastFdNumber = FiscatJson.Whole(data, "fdNumber"),

            FnNumber = NotBlank(FiscatJson.Str(data, "fnNumber")),
            FnLifetimeEpochSec = Positive(FiscatJson.Whole(data, "fnLifetime")),
            FnLifetimeInDays = FiscatJson.Whole(data, "fnLifetimeInDays"),

            QueueCount = FiscatJson.Whole(data, "queueCount") ?? 0,
            Online = FiscatJson.Flag(data, "onlineStatus") ?? true,
            CashBalance = FiscatJson.Whole(data, "exchangeBalance"),

            ShiftOpenedAtEpochSec = shiftOpening,
            ShiftExpiresAtEpochSec = Positive(FiscatJson.Whole(data, "shiftExpirationTime")),
            CoverOpen = FiscatJson.Flag(data, "isCoverOpenned") ?? false,
            PaperPresent = FiscatJson.Flag(data, "isPaperPresent") ?? true,
            DeviceTimeEpochSec = Positive(FiscatJson.Whole(data, "timestamp")),

            TaxCodes = (reg is null ? null : FiscatJson.Strings(reg, "taxCode")) ?? new List<string>(),
            CommodityCodes = (reg is null ? null : FiscatJson.Strings(reg, "commodityCode")) ?? new List<string>(),
            OrgName = NotBlank(reg is null ? null : FiscatJson.Str(reg, "orgName")),
            Inn = NotBlank(reg is null ? null : FiscatJson.Str(reg, "inn")),
            RegNumber = NotBlank(reg is null ? null : FiscatJson.Str(reg, "regNumber")),
        };
    }

    private static FiscalDocRef? ParseDocRef(JsonObject data)
    {
        // Both the document number and the fiscal sign must be present; otherwise callers receive
        // null and report a bad response.
        if (FiscatJson.Whole(data, "fdNumber") is not { } fdNumber
            || FiscatJson.Str(data, "fpd") is not { } fpd)
        {
            return null; // без номера и признака документа нет
        }

        return new FiscalDocRef(
            fdNumber,
            fpd,
            FiscatJson.Flag(data, "onlineStatus"),
            FiscatJson.Whole(data, "shiftNumber"),
            FiscatJson.Whole(data, "receiptNumber"));
    }

    private static FiscalCashReport? ParseCashReport(JsonObject data)
    {
        // Without totalCash there is no report, and OnSuccess turns the null into a bad response.
        if (FiscatJson.Whole(data, "totalCash") is not { } total)
        {
            return null;
        }

        var records = new List<FiscalCashReport.Operation>();
        // A missing operations array gives an empty list rather than a failure.
        foreach (JsonNode? item in FiscatJson.Arr(data, "operations") ?? new JsonArray())
        {
            // Elements that are not objects are skipped silently.
            if (item is not JsonObject record)
            {
                continue;
            }

            // Entries lacking an operation name or an amount are skipped. A missing timestamp
            // becomes 0.
            if (FiscatJson.Str(record, "operation") is { } op
                && FiscatJson.Whole(record, "amount") is { } amount)
            {
                records.Add(new FiscalCashReport.Operation(op, amount, FiscatJson.Whole(record, "timestamp") ?? 0));
            }
        }

        return new FiscalCashReport(total, records);
    }

    // --------------------------------------------------------------- мелочи

    /// <summary>Нулевое или отрицательное время считается отсутствующим.</summary>
    private static long? Positive(long? value) => value is > 0 ? value : null;

    /// <summary>
    /// Turns empty or whitespace-only strings into null, so blank device fields are treated as
    /// absent.
    /// </summary>
    private static string? NotBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
