using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Features.Payment;

/// <summary>
/// Адаптер фискализации для экранов оплаты: сборка чека продажи, его
/// пробивка, предупреждение о пробитом, но не оплаченном чеке,
/// восстановление прерванной оплаты, разбор журнала при запуске.
///
/// Сборка чека вынесена в тестируемые статические функции ниже.
/// </summary>
public sealed class FiscalCheckout
{
    /// <summary>Код отказа: у заведения не заданы фискальные настройки.</summary>
    public const string RcNoSettings = "NO_SETTINGS";

    /// <summary>Подсказка оператору, куда обратиться.</summary>
    public const string MessageSettingsHint =
        "Попросите владельца проверить карточку «Фискальный регистратор» в админке.";

    /// <summary>Текст отказа при неполных фискальных настройках.</summary>
    public const string MessageSettings =
        "У заведения не заданы режим налогообложения, ставка НДС или предмет " +
        "расчёта. " + MessageSettingsHint;

    /// <summary>Пометка для заказа, оплаченного на другой кассе.</summary>
    public const string NotePaidElsewhere = "Заказ оплачен не на этой кассе";

    /// <summary>Значение зоны стола для заказов навынос.</summary>
    private const string ZoneTakeaway = "takeaway";

    /// <summary>Тридцать суток хранения журнала чеков.</summary>
    private const long JournalKeepMs = 30L * 24L * 3600L * 1000L;

    private readonly DeviceConfigStore _deviceConfig;
    private readonly MenuCatalogStore _menu;
    private readonly ShiftStore _shifts;
    private readonly FiscalServices _fiscal;
    private readonly Func<long> _nowMs;
    private readonly Func<DateTime> _localNow;
    /// <summary>
    /// 0 when idle, 1 while OnStartAsync runs; it is changed only through Interlocked and Volatile.
    /// </summary>
    private int _starting;

    public FiscalCheckout(DeviceConfigStore deviceConfig, MenuCatalogStore menu, ShiftStore shifts,
        FiscalServices fiscal, Func<long>? nowMs = null, Func<DateTime>? localNow = null)
    {
        _deviceConfig = deviceConfig;
        _menu = menu;
        _shifts = shifts;
        _fiscal = fiscal;
        // PendingOf compares this value with intent CreatedAt, so both must use the same
        // millisecond clock.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Local time gives the receipt date, which selects the VAT rates valid that day.
        _localNow = localNow ?? (() => DateTime.Now);
    }

    /// <summary>Касса работает с фискальным регистратором.</summary>
    public bool Active
        => _deviceConfig.IsFiscat;

    /// <summary>Денежный ящик подключён к ФР.</summary>
    public bool DrawerOnFr
        => _fiscal.Registrar.Current.Profile?.DrawerOnFr ?? false;

    /// <summary>Можно ли провести оплату без чека: по разрешению устройства или настройке заведения.</summary>
    public bool CanSkip
        => _deviceConfig.FiscalSkipAllowed || string.Equals(_deviceConfig.Fiscal?.OnFailure, "allow", StringComparison.Ordinal);

    /// <summary>
    /// Собрать чек продажи по позициям, скидке и способу оплаты заказа.
    /// <paramref name="cardCharged"/> — оплата картой уже прошла.
    ///
    /// Некорректные настройки налогов не бросают исключения: возвращается
    /// <see cref="FiscalDraft.Invalid"/> с причиной.
    /// </summary>
    public FiscalDraft Compose(string tableKey, IReadOnlyList<OrderLine> lines, string payKey, string? orderId,
        int? orderNumber, string? place, decimal total, int discountPercent, PaymentMethod method,
        MixedPaymentSplit? split, decimal cashReceived, bool cardCharged)
    {
        var config = _deviceConfig.Fiscal;
        FiscalReceiptInput? input = config is null
            ? null
            : ReceiptInput(config, lines, _menu.FiscalByDish, total, discountPercent, method, split, cashReceived,
                orderNumber, place, waiter: null, LocalDate(_localNow()), DrawerOnFr);

        // Both a missing config and incomplete tax settings give the same settings message.
        if (config is null || input is null)
            return new FiscalDraft.Invalid(MessageSettings);

        var rates = config.VatRates
            .Select(r => new FiscalVatRate(r.Code, r.RateBp, r.From, r.Until))
            .ToList();
        var outcome = FiscalReceiptBuilder.Build(input, rates);
        // A VAT code with no rate valid on the receipt date gets its own message and log entry
        // instead of the generic one.
        if (outcome is FiscalReceiptOutcome.NoVatRate missing)
        {
            AppLog.Error("fiscal", $"нет ставки НДС {missing.VatCode} на {input.LocalDate}");
            return new FiscalDraft.Invalid(
                $"В настройках нет ставки НДС «{missing.VatCode}» на сегодня. " +
                "Попросите владельца проверить карточку «Фискальный регистратор» в админке.");
        }

        // Any outcome other than Receipt leaves Receipt null in the sale.
        var receipt = outcome as FiscalReceiptOutcome.Receipt;

        // Открытая смена даёт кассира, номер смены и ожидаемую наличность.
        var shift = _shifts.IsOpen ? _shifts.Current : null;

        return new FiscalDraft.Ready(new FiscalSale
        {
            PayKey = payKey,
            TableId = tableKey,
            OrderId = orderId,
            Receipt = receipt,
            Cashier = shift?.CashierName,
            ShiftId = string.IsNullOrEmpty(shift?.Id) ? null : shift!.Id,
            ExpectedCash = shift is null ? null : FiscalReceiptBuilder.Minor(ShiftStore.ExpectedCashOf(shift)),
            PayJson = FiscalPayParams.Of(method, split, discountPercent, cashReceived).ToJson(),
            CanSkip = CanSkip,
            CardCharged = cardCharged,
        });
    }

    /// <summary>
    /// Пробить собранный чек. Если чек не собран, оплата идёт без чека, когда
    /// карта уже списана или оператор пропускает чек при разрешённом <see cref="CanSkip"/>;
    /// иначе оплата останавливается.
    /// </summary>
    public async Task<FiscalSaleOutcome> RunAsync(FiscalDraft draft, FiscalAttempt attempt, bool cardCharged)
    {
        if (draft is FiscalDraft.Ready ready)
        {
            var outcome = await _fiscal.Sales.RunAsync(ready.Sale, attempt);
            // Documents are flushed after every registrar run, whatever its outcome; the flush
            // does not delay the return.
            FlushDocuments();
            return outcome;
        }

        // Any draft that is not Ready must be Invalid, or this cast throws.
        string reason = ((FiscalDraft.Invalid)draft).Message;
        bool allowed = CanSkip;

        // A card that is already charged always lets the payment continue without a receipt,
        // whatever CanSkip says. Otherwise skipping needs both the operator's Skip and CanSkip.
        if (cardCharged || (attempt is FiscalAttempt.Skip && allowed))
        {
            return new FiscalSaleOutcome.Skipped(new FiscalPayDto
            {
                Status = "skipped",
                SkipReason = reason.Length > SkipReasonMaxChars ? reason[..SkipReasonMaxChars] : reason,
                Rc = FiscalCheckout.RcNoSettings,
            });
        }

        // The last flag carries CanSkip so the caller knows whether skipping can be offered.
        return new FiscalSaleOutcome.Stopped(new FiscalProblem(
            FiscalProblemKind.Rejected, reason, FiscalCheckout.RcNoSettings,
            false, allowed));
    }

    private const int SkipReasonMaxChars = 300;

    /// <summary>Отметить, что оплата по чеку записана.</summary>
    public void PaymentRecorded(string externalId)
        => _fiscal.Sales.MarkPaymentRecorded(externalId);

    /// <summary>
    /// Пробитый, но не оплаченный чек по этому столу. <c>null</c> — касса без
    /// ФР, такого чека нет или журнал не прочитан.
    /// </summary>
    public FiscalPending? PendingFor(string? tableKey)
    {
        if (!Active)
            return null;

        try
        {
            // A journal read failure is logged and treated as "no pending receipt", so payment is
            // not blocked.
            return PendingOf(_fiscal.Journal.PaidOnFrOnly(), tableKey, _nowMs());
        }
        catch (Exception e)
        {
            AppLog.Warn("fiscal", $"журнал чеков не прочитан: {e.Message}");
            return null;
        }
    }

    /// <summary>Оплата не записалась: пометить чек и выгрузить документы.</summary>
    public void Orphaned(string externalId, string note)
    {
        _fiscal.Sales.MarkOrphan(externalId, note);
        FlushDocuments();
    }

    /// <summary>Выгрузить документы ФР на сервер в фоне, без ожидания.</summary>
    public void FlushDocuments()
        => _ = Task.Run(async () =>
        {
            try { await _fiscal.Reporter.FlushAsync().ConfigureAwait(false); }
            catch (Exception e) { AppLog.Warn("fiscal", $"документы ФР не ушли на сервер: {e.Message}"); }
        });

    /// <summary>
    /// Заранее обновить состояние ФР в фоне: первый опрос драйвера может
    /// занять несколько секунд, и без этого ожидание пришлось бы на оплату.
    /// </summary>
    public void WarmUp()
    {
        if (!Active)
            return;

        // Runs in the background so the first slow driver poll does not land on a payment.
        _ = Task.Run(async () =>
        {
            try { await _fiscal.Registrar.RefreshIfStaleAsync(FiscalWarmTtlMs).ConfigureAwait(false); }
            catch (Exception e) { AppLog.Warn("fiscal", $"состояние ФР не прочитано: {e.Message}"); }
        });
    }

    /// <summary>Состояние ФР старше десяти минут перечитывается.</summary>
    private const long FiscalWarmTtlMs = 10L * 60L * 1000L;

    /// <summary>
    /// При запуске: разбор незавершённых продаж, чистка журнала, выгрузка
    /// накопленных документов и обновление состояния ФР.
    /// </summary>
    public async Task OnStartAsync()
    {
        // Exchange returns the previous value, so a second call made while a run is in progress
        // returns at once and does not wait for it. Cashiers without a registrar never start the
        // run.
        if (!Active || Interlocked.Exchange(ref _starting, 1) == 1)
            return;

        try
        {
            // The steps run in this order; an exception in any step skips the rest and is only
            // logged.
            int gave = await _fiscal.Sales.SettlePendingAsync().ConfigureAwait(false);
            if (gave > 0)
                AppLog.Warn("fiscal", $"чеков с невыясненной судьбой — {gave}");

            // 30 × 24 × 3600 × 1000 = 2,592,000,000 ms, which is above int.MaxValue, so the
            // constant is built from long factors.
            _fiscal.Sales.Prune(JournalKeepMs);
            await _fiscal.Reporter.FlushAsync().ConfigureAwait(false);
            await _fiscal.Registrar.RefreshIfStaleAsync(FiscalWarmTtlMs).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            AppLog.Warn("fiscal", $"разбор журнала не удался: {e.Message}");
        }
        finally
        {
            // Clearing the flag in finally lets a later call run again, even after a failed step.
            Volatile.Write(ref _starting, 0);
        }
    }

    /// <summary>К оплате после скидки: тот же расчёт, что и в чеке оплаты (<see cref="MenuDiscounts.CashierDiscount"/>).</summary>
    internal static decimal PayableOf(decimal total, int discountPercent)
        => total - MenuDiscounts.CashierDiscount(total, discountPercent);

    /// <summary>Календарная дата в формате yyyy-MM-dd.</summary>
    internal static string LocalDate(DateTime localNow)
        => localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Место подачи: «С собой» для зоны навынос, иначе — по номеру стола.</summary>
    internal static string? PlaceOf(string? zone, string? number)
    {
        // Takeaway wins over a table number, and the zone match ignores case.
        if (string.Equals(zone, ZoneTakeaway, StringComparison.OrdinalIgnoreCase))
            return "С собой";
        // A blank or whitespace number gives no place.
        if (!string.IsNullOrWhiteSpace(number))
            return $"Стол {number}";
        return null;
    }

    /// <summary>
    /// Данные чека продажи по настройкам заведения и заказу. <c>null</c> — в
    /// настройках нет режима налогообложения, ставки НДС или предмета расчёта.
    /// </summary>
    internal static FiscalReceiptInput? ReceiptInput(
        FiscalConfigDto config,
        IReadOnlyList<OrderLine> lines,
        IReadOnlyDictionary<string, DishFiscalCodes> fiscalByDish,
        decimal total,
        int discountPercent,
        PaymentMethod method,
        MixedPaymentSplit? split,
        decimal cashReceived,
        int? orderNumber,
        string? place,
        string? waiter,
        string localDate,
        bool drawerOnFr)
    {
        // Чек требует сведений, без которых его не пробить: режим и ставки.
        if (string.IsNullOrWhiteSpace(config.TaxType)
            || string.IsNullOrWhiteSpace(config.DefaultVatCode)
            || string.IsNullOrWhiteSpace(config.DefaultCommodity))
            return null;

        // Dishes missing from fiscalByDish get null codes; the defaults travel separately in the
        // input.
        var fiscalLines = new List<FiscalReceiptLine>(lines.Count);
        foreach (var line in lines)
        {
            var codes = fiscalByDish.GetValueOrDefault(line.DishId);
            fiscalLines.Add(new FiscalReceiptLine
            {
                Name = line.Name,
                Modifiers = line.Modifiers.Select(m => m.Name).ToList(),
                Quantity = line.Quantity,
                Total = FiscalReceiptBuilder.Minor(line.Subtotal),
                VatCode = codes?.VatCode,
                Commodity = codes?.Commodity,
            });
        }

        return new FiscalReceiptInput
        {
            ExternalId = string.Empty,
            LocalDate = localDate,
            TaxType = config.TaxType,
            DefaultVatCode = config.DefaultVatCode,
            DefaultCommodity = config.DefaultCommodity,
            ReceiptFooter = config.ReceiptFooter ?? string.Empty,
            OrderNumber = orderNumber,
            Place = place,
            Waiter = waiter,
            Lines = fiscalLines,
            DiscountPercent = discountPercent,
            Payable = FiscalReceiptBuilder.Minor(PayableOf(total, discountPercent)),
            Method = PaymentMethods.ApiValue(method) ?? string.Empty,
            CashPart = method == PaymentMethod.Mixed
                ? FiscalReceiptBuilder.Minor(split?.Cash ?? 0m)
                : 0L,
            Received = method == PaymentMethod.Cash && cashReceived > 0
                ? FiscalReceiptBuilder.Minor(cashReceived)
                : null,
            DrawerOnFr = drawerOnFr,
        };
    }

    /// <summary>
    /// Самый поздний неоплаченный чек по этому столу, пробитый не раньше
    /// двенадцати часов назад.
    /// </summary>
    internal static FiscalPending? PendingOf(IReadOnlyList<FiscalIntent> unpaid, string? tableKey, long nowMs)
    {
        // Более старые чеки не учитываются.
        const long pendingHorizonMs = 12L * 60L * 60L * 1000L;

        FiscalIntent? found = null;
        foreach (var intent in unpaid)
        {
            // Table keys match by ordinal comparison, so a null key matches only intents with a
            // null TableId. 12 h = 43,200,000 ms; an intent exactly at the edge is still counted.
            if (!string.Equals(intent.TableId, tableKey, StringComparison.Ordinal)
                || intent.CreatedAt < nowMs - pendingHorizonMs)
                continue;

            // With strict "greater than", equal timestamps keep the earlier entry in list order.
            if (found is null || intent.CreatedAt > found.CreatedAt)
                found = intent;
        }

        return found is null
            ? null
            : new FiscalPending(found.ExternalId, found.ReceiptNumber, found.ReceiptSum,
                FiscalPayParams.Parse(found.PayJson));
    }

    /// <summary>
    /// Параметры прерванной оплаты для полей экрана; скидка приводится к
    /// нынешним пределам. <c>null</c> — параметров нет.
    /// </summary>
    internal static RestoredPay? Restored(FiscalPayParams? pay, int maxDiscountPercent, bool cardEnabled,
        bool terminalInteractive)
    {
        if (pay is null)
            return null;

        // Способ, которого на кассе уже нет (карта после смены политики), не
        // подставляется молча: оператор выбирает заново.
        var parsed = PaymentMethods.Parse(pay.Method);
        // While the terminal is interactive, no method is restored. Card comes back only when
        // still enabled; Unknown becomes null.
        var method = parsed != PaymentMethod.Unknown && !terminalInteractive &&
            (parsed != PaymentMethod.Card || cardEnabled)
                ? parsed
                : (PaymentMethod?)null;

        // The split is rebuilt only for Mixed; a missing, unparsable or non-positive part becomes
        // 0.
        var split = method == PaymentMethod.Mixed
            ? new MixedPaymentSplit(
                PositiveAmount(pay.Cash) ?? 0m, PositiveAmount(pay.Card) ?? 0m,
                PositiveAmount(pay.Transfer) ?? 0m, PositiveAmount(pay.Qrcode) ?? 0m)
            : (MixedPaymentSplit?)null;

        return new RestoredPay(
            method,
            split,
            System.Math.Clamp(pay.DiscountPercent, 0, System.Math.Max(maxDiscountPercent, 0)),
            method == PaymentMethod.Cash ? PositiveAmount(pay.Received) : null);
    }

    /// <summary>
    /// Текст предупреждения о пробитом чеке. Расхождение суммы с суммой к
    /// оплате говорит о другой скидке или другом составе заказа.
    /// </summary>
    internal static FiscalPendingBanner PendingBanner(FiscalPending pending, long payableMinor, Func<long, string> money)
    {
        var number = pending.ReceiptNumber.HasValue
            ? $"Чек № {pending.ReceiptNumber.Value.ToString(CultureInfo.InvariantCulture)}"
            : "Чек";

        // An unknown sum is treated as matching, so the banner offers to record the payment.
        if (pending.Sum is not long minor || minor == payableMinor)
        {
            return new FiscalPendingBanner(
                $"{number}{(pending.Sum is long value ? $" на {money(value)}" : string.Empty)} " +
                "уже пробит, а оплата по нему не записана. Нажмите «Записать оплату» — второго чека не будет.",
                SameSum: true);
        }

        // Sum is non-null here, because the null case returned above.
        return new FiscalPendingBanner(
            $"{number} пробит на {money(pending.Sum!.Value)}, а к оплате сейчас {money(payableMinor)}. " +
            "Если продолжить, пробьётся новый чек, а прежний останется без оплаты. Проверьте скидку и состав заказа.",
            SameSum: false);
    }

    /// <summary>
    /// Текст ошибки записи оплаты: если чек уже пробит, к нему добавляется
    /// предупреждение о возврате.
    /// </summary>
    /// <param name="fdNumber">Номер фискального документа — когда известен.</param>
    /// <param name="text">Исходный текст ошибки.</param>
    internal static string ReceiptNote(bool printed, long? fdNumber, string text)
    {
        if (!printed)
            return text;

        var number = fdNumber is long value ? $" (№ {value.ToString(CultureInfo.InvariantCulture)})" : string.Empty;
        // Trimming the trailing dot keeps one full stop; "Нет связи." stays "Нет связи.".
        return $"Чек на ФР уже пробит{number}, а оплата не записана. {text.Trim().TrimEnd('.')}. " +
            "Если записать оплату не получится, по чеку нужен возврат — сообщите владельцу.";
    }

    /// <summary>
    /// Добавка к пометке о заказе, оплаченном на другой кассе, когда чек на
    /// ФР уже пробит.
    /// </summary>
    internal static string PaidElsewhereNote(long? fdNumber)
    {
        var number = fdNumber is long value ? $" (№ {value.ToString(CultureInfo.InvariantCulture)})" : string.Empty;
        return " Чек на ФР при этом пробит" + number + " — по нему нужен возврат, сообщите владельцу.";
    }

    /// <summary>Положительная сумма из строки; иначе <c>null</c>.</summary>
    internal static decimal? PositiveAmount(string? text)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;
}
