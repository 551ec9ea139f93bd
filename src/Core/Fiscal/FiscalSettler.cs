namespace EldeVex.Core.Fiscal;

/// <summary>
/// Результат сверки интента с устройством.
/// </summary>
internal abstract record FiscalSettled
{
    /// <summary>
    /// Private so that no types beyond the nested results can derive from this record.
    /// </summary>
    private FiscalSettled() { }

    /// <summary>Документ по <see cref="FiscalIntent.ExternalId"/> найден на устройстве → интент
    /// <paramref name="Intent"/> записан DONE без повторной фискализации.</summary>
    public sealed record Done(FiscalIntent Intent) : FiscalSettled;

    /// <summary>Документ на устройстве не найден — <see cref="FiscalSettler.SettleAllAsync"/> записывает
    /// REJECTED с <c>FD_NOT_FOUND</c>.</summary>
    public sealed record Absent : FiscalSettled;

    /// <summary>Поиск не удался → интент остаётся нетронутым.</summary>
    public sealed record Silent(FiscatFailure Problem) : FiscalSettled;
}

/// <summary>
/// Сверка непроведённых интентов (см. <see cref="FiscalJournal.Unsettled"/>) с устройством через
/// <see cref="FiscatDriver.FindByExternalIdAsync"/>: найденный документ — DONE без повторной фискализации,
/// отсутствующий — REJECTED, при неудачном поиске (<see cref="FiscalSettled.Silent"/>) интент не меняется.
/// </summary>
public sealed class FiscalSettler
{
    private readonly FiscalJournal _journal;
    private readonly FiscalRegistrar _registrar;
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Создаётся с журналом, регистратором и источником времени <paramref name="nowMs"/> (мс Unix).
    /// Если источник не задан — <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    public FiscalSettler(
        FiscalJournal journal, FiscalRegistrar registrar,
        Func<long>? nowMs = null)
    {
        _journal = journal;
        _registrar = registrar;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Ищет документ <paramref name="intent"/> на устройстве <paramref name="driver"/>. Найденный документ
    /// сразу записывается в журнал как DONE через <see cref="Done"/>.
    /// </summary>
    internal async Task<FiscalSettled> SettleAsync(FiscatDriver driver, FiscalIntent intent)
    {
        var found = await driver.FindByExternalIdAsync(intent.ExternalId).ConfigureAwait(false);

        // A failed lookup is checked before the data, so a connection error never looks like a
        // missing document and never leads to a rejection.
        if (found.Failure is { } failure)
            return new FiscalSettled.Silent(failure);

        var doc = found.Data;
        return doc is null ? new FiscalSettled.Absent() : new FiscalSettled.Done(Done(intent, doc.ToDocRef(), doc.Raw));
    }

    /// <summary>
    /// Записывает интент <c>DONE</c> с ФД и ФПД документа устройства. Если ответ устройства
    /// <paramref name="raw"/> не передан, он собирается из <paramref name="doc"/>.
    /// </summary>
    internal FiscalIntent Done(FiscalIntent intent, FiscalDocRef doc, System.Text.Json.Nodes.JsonObject? raw = null)
    {
        var response = raw ?? new System.Text.Json.Nodes.JsonObject
        {
            ["rc"] = "SUCCESS",
            ["fdNumber"] = doc.FdNumber,
            ["fpd"] = doc.Fpd
        };
        // A raw device response is stored exactly as received; the optional fields are added only
        // to a response rebuilt from the document.
        if (raw is null)
        {
            if (doc.Online is { } isOnline) response["onlineStatus"] = isOnline;
            if (doc.ShiftNumber is { } shift) response["shiftNumber"] = shift;
            if (doc.ReceiptNumber is { } receipt) response["receiptNumber"] = receipt;
        }

        // The serial number comes from the registrar's current status; an empty or whitespace
        // serial is stored as null.
        var serial = _registrar.Current.Status?.SerialNumber;
        // Rc is cleared so that a DONE row keeps no earlier error code. The ФД and ФПД come from
        // the device document, not from the intent.
        var settledRow = intent with
        {
            State = "DONE",
            FdNumber = doc.FdNumber,
            Fpd = doc.Fpd,
            FrShiftNumber = doc.ShiftNumber,
            ReceiptNumber = doc.ReceiptNumber,
            Online = doc.Online,
            SerialNumber = string.IsNullOrWhiteSpace(serial) ? null : serial,
            ResponseJson = FiscatJson.Text(response),
            Rc = null,
            UpdatedAt = _nowMs()
        };
        _journal.Record(settledRow);
        return settledRow;
    }

    /// <summary>
    /// Сверяет все непроведённые интенты с устройством. Возвращает число интентов, оставшихся непроведёнными
    /// (<see cref="FiscalSettled.Silent(FiscatFailure)"/>). При <paramref name="driver"/> = null ни один
    /// интент не проверяется.
    /// </summary>
    internal async Task<int> SettleAllAsync(FiscatDriver? driver)
    {
        var left = 0;
        foreach (var intent in _journal.Unsettled())
        {
            // With no driver, every unsettled intent is still counted as left, and none is checked
            // or changed.
            if (driver is null)
            {
                left++;
                continue;
            }
            var res = await SettleAsync(driver, intent).ConfigureAwait(false);
            switch (res)
            {
                // The DONE row was already written inside SettleAsync, so nothing more is recorded
                // here.
                case FiscalSettled.Done: break;
                case FiscalSettled.Absent:
                    _journal.Record(intent with
                    {
                        State = "REJECTED",
                        Rc = "FD_NOT_FOUND",
                        UpdatedAt = _nowMs()
                    });
                    break;
                // Only Silent reaches here, because the private constructor limits results to the
                // three nested records.
                default:
                    left++;
                    break;
            }
        }
        return left;
    }
}

/// <summary>
/// Реквизиты смены: идентификатор смены, кассир и ожидаемая сумма наличных.
/// </summary>
public sealed record FiscalShiftContext(string? ShiftId = null, string? Cashier = null, long? ExpectedCash = null);
