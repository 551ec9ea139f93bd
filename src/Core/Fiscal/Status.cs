using System.Globalization;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Предупреждение или отказ продажи, при необходимости с числом или строкой пояснения.
/// </summary>
public sealed record FiscalNotice(
    FiscalNoticeKind Kind,
    long? Value = null,
    string? Text = null)
{
    public FiscalNoticeKind Kind { get; init; } = Kind;

    /// <summary>Дни до окончания срока модуля, минуты до конца смены или число документов в очереди ОФД.</summary>
    public long? Value { get; init; } = Value;

    /// <summary>Причина блокировки, когда ФР её назвал.</summary>
    public string? Text { get; init; } = Text;

    /// <summary>
    /// Kinds not listed here, including any added later, fall to Warning and so do not block sales.
    /// Both Stop and Action block.
    /// </summary>
    public FiscalNoticeSeverity Severity => Kind switch
    {
        FiscalNoticeKind.NotRegistered => FiscalNoticeSeverity.Stop,
        FiscalNoticeKind.Blocked => FiscalNoticeSeverity.Stop,
        FiscalNoticeKind.FnExpired => FiscalNoticeSeverity.Stop,
        FiscalNoticeKind.CoverOpen => FiscalNoticeSeverity.Action,
        FiscalNoticeKind.NoPaper => FiscalNoticeSeverity.Action,
        FiscalNoticeKind.ShiftExpired => FiscalNoticeSeverity.Action,
        _ => FiscalNoticeSeverity.Warning,
    };
}

/// <summary>
/// Состояние ФР, превращённое в предупреждения.
/// </summary>
public static class FiscalStatusChecks
{
    /// <summary>За сколько дней до окончания срока модуля начинать предупреждать.</summary>
    public const long FnWarningDays = 30;

    /// <summary>
    /// За сколько минут до конца смены ФР начинать предупреждать.
    /// </summary>
    public const long ShiftWarningMinutes = 60;

    const long SecondsInDay = 24 * 60 * 60;

    /// <summary>
    /// Отсутствующая величина предупреждения не даёт.
    /// 
    /// Отсчёт срока смены — по часам ФР (<see cref="FiscalStatus.DeviceTimeEpochSec"/>), если они
    /// известны, иначе по часам кассы.
    /// </summary>
    public static IReadOnlyList<FiscalNotice> Notices(FiscalStatus status, long nowEpochSec)
    {
        var notices = new List<FiscalNotice>();

        if (!status.Registered) notices.Add(new(FiscalNoticeKind.NotRegistered));

        if (status.Blocked) notices.Add(new(FiscalNoticeKind.Blocked, Text: status.ReasonForBlocking));

        // Сначала дни из состояния, иначе считаем сами по сроку модуля.
        var days = status.FnLifetimeInDays
            ?? (status.FnLifetimeEpochSec is { } life
                ? (long?)FloorDiv(life - nowEpochSec, SecondsInDay)
                : null);

        // Negative days stop sales as FnExpired. Days 0 through 29 warn with the count. 30 and
        // above add nothing.
        if (days is { } d) switch (d)
        {
            case < 0: notices.Add(new(FiscalNoticeKind.FnExpired)); break;
            case < FnWarningDays: notices.Add(new(FiscalNoticeKind.FnExpiresSoon, d)); break;
        }

        if (status.CoverOpen) notices.Add(new(FiscalNoticeKind.CoverOpen));

        if (!status.PaperPresent) notices.Add(new(FiscalNoticeKind.NoPaper));

        // A closed shift, or one without a known end, never gives a shift notice.
        if (status.ShiftOpen && status.ShiftExpiresAtEpochSec is { } at)
        {
            // The device clock is preferred so that drift in the register's clock does not shift
            // the end of the shift.
            var leftSec = at - (status.DeviceTimeEpochSec ?? nowEpochSec);
            switch (leftSec)
            {
                // Exactly zero seconds left already counts as expired.
                case <= 0: notices.Add(new(FiscalNoticeKind.ShiftExpired)); break;
                case < ShiftWarningMinutes * 60:
                    // Минуты округляем вверх: "0 минут" под порогом было бы неправдой.
                    notices.Add(new(FiscalNoticeKind.ShiftExpiresSoon, (leftSec + 59) / 60));
                    break;
            }
        }

        // Only a positive queue count is reported.
        if (status.QueueCount > 0) notices.Add(new(FiscalNoticeKind.OfdQueue, status.QueueCount));

        if (!status.Online) notices.Add(new(FiscalNoticeKind.NoConnection));

        // Ordered by the numeric value of FiscalNoticeSeverity. OrderBy is stable, so notices of
        // equal severity keep the order they were added in above.
        return notices.OrderBy(n => n.Severity).ToList();
    }

    /// <summary>
    /// Продажу останавливает всё, кроме предупреждений.
    /// </summary>
    public static bool BlocksSales(IReadOnlyList<FiscalNotice> notices) =>
        notices.Any(n => n.Severity != FiscalNoticeSeverity.Warning);

    /// <summary>
    /// Rounds toward negative infinity, not toward zero. Examples: -1 / 86400 gives -1, so a module
    /// that ran out one second ago counts as expired. 86399 / 86400 gives 0, so a module with under
    /// a day left warns with 0 days.
    /// </summary>
    static long FloorDiv(long value, long divisor)
    {
        var q = value / divisor;
        // A nonzero remainder with the operands' signs differing means truncation rounded up, so
        // one is taken off.
        return value % divisor != 0 && value < 0 != divisor < 0 ? q - 1 : q;
    }
}

/// <summary>Строка отчёта о состоянии ФР: название и значение.</summary>
public sealed record FiscalFact(string Label, string Value);

/// <summary>
/// Тексты, которые видит кассир.
/// </summary>
public static class FiscalTexts
{
    /// <summary>
    /// Паспорт кассы: известные сведения о ФР, модуле и смене.
    /// </summary>
    public static IReadOnlyList<FiscalFact> Facts(FiscalStatus status, TimeZoneInfo zone)
    {
        var facts = new List<FiscalFact>();

        // Blank model or revision is skipped. If both are blank, no model line appears.
        var model = string.Join(" · ", new[] { status.Model, status.Revision }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (model.Length > 0) facts.Add(new("Модель", model));

        if (!string.IsNullOrWhiteSpace(status.SerialNumber)) facts.Add(new("Серийный номер", status.SerialNumber));
        if (status.OrgName is { } org) facts.Add(new("Организация", org));
        if (status.RegNumber is { } reg) facts.Add(new("Регистрационный номер", reg));
        if (status.FnNumber is { } fn) facts.Add(new("Фискальный модуль", fn));

        if (FnLifetime(status, zone) is { } life) facts.Add(new("Срок модуля", life));
        // The shift line is always present, unlike the optional facts above.
        facts.Add(new("Смена ФР", Shift(status, zone)));

        if (status.TaxCodes.Count > 0) facts.Add(new("Режимы налогообложения", string.Join(", ", status.TaxCodes.Select(TaxType))));
        if (status.CommodityCodes.Count > 0) facts.Add(new("Предметы расчёта", string.Join(", ", status.CommodityCodes.Select(Commodity))));

        return facts;
    }

    /// <summary>Срок модуля обоими способами сразу: датой и числом дней.</summary>
    public static string? FnLifetime(FiscalStatus status, TimeZoneInfo zone)
    {
        var parts = new List<string>(2);
        // The date is formatted with the invariant culture so the pattern does not depend on the
        // machine's locale.
        if (status.FnLifetimeEpochSec is { } life) parts.Add("до " + At(life, zone).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        // A negative day count is left out of the text. The end date alone then describes the
        // term.
        if (status.FnLifetimeInDays is { } days && days >= 0) parts.Add($"{Number(days)} {Plural(days, "день", "дня", "дней")}");
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>Смена первым словом: открыта или закрыта, затем номер и время открытия.</summary>
    public static string Shift(FiscalStatus status, TimeZoneInfo zone)
    {
        if (!status.ShiftOpen) return "закрыта";

        var parts = new List<string>(3) { "открыта" };
        if (status.ShiftNumber is { } number) parts.Add($"№ {Number(number)}");
        if (status.ShiftOpenedAtEpochSec is { } opened) parts.Add("с " + At(opened, zone).ToString("HH:mm", CultureInfo.InvariantCulture));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// A missing Value prints as 0. Every kind not matched, NoConnection included, gets the
    /// no-connection text.
    /// </summary>
    public static string Notice(FiscalNotice notice) => notice.Kind switch
    {
        FiscalNoticeKind.NotRegistered => "ФР не зарегистрирован. Обратитесь в обслуживающую организацию.",
        FiscalNoticeKind.Blocked => !string.IsNullOrWhiteSpace(notice.Text)
            ? $"ФР заблокирован: {notice.Text.Trim().TrimEnd('.')}."
            : "ФР заблокирован.",
        FiscalNoticeKind.FnExpired => "Срок фискального модуля истёк. Нужна замена.",
        FiscalNoticeKind.CoverOpen => "У ФР открыта крышка.",
        FiscalNoticeKind.NoPaper => "В ФР закончилась бумага.",
        FiscalNoticeKind.ShiftExpired => "Смена ФР открыта больше 24 часов. Пока её не закроют, чеки не пройдут.",
        FiscalNoticeKind.ShiftExpiresSoon => $"До конца смены ФР — {Number(notice.Value.GetValueOrDefault())} {Plural(notice.Value.GetValueOrDefault(), "минута", "минуты", "минут")}. Закройте смену заранее.",
        FiscalNoticeKind.FnExpiresSoon => $"Срок фискального модуля заканчивается через {Number(notice.Value.GetValueOrDefault())} {Plural(notice.Value.GetValueOrDefault(), "день", "дня", "дней")}.",
        FiscalNoticeKind.OfdQueue => $"Не отправлено в ОФД: {Number(notice.Value.GetValueOrDefault())} {Plural(notice.Value.GetValueOrDefault(), "документ", "документа", "документов")}.",
        _ => "У ФР нет связи с ОФД.",
    };

    /// <summary>
    /// Почему операция не дошла до ФР и что с этим делать; пустая строка, если отказа нет.
    /// </summary>
    public static string Problem<T>(FiscatOutcome<T> outcome, string address) =>
        outcome.Failure is { } failure ? Problem(failure, address) : string.Empty;

    /// <summary>
    /// Объяснение отказа ФР для кассира.
    /// </summary>
    public static string Problem(FiscatFailure failure, string address) => failure switch
    {
        FiscatRejected rejected => Rejected(rejected),
        FiscatNoAnswer { Kind: FiscatNoAnswerKind.Unreachable } =>
            $"ФР не отвечает по адресу {address}. Проверьте, что он включён, подключён к той же сети, что и касса, и адрес указан верно.",
        FiscatNoAnswer { Kind: FiscatNoAnswerKind.Timeout } =>
            $"ФР не ответил вовремя. Проверьте адрес и повторите.",
        FiscatNoAnswer { Kind: FiscatNoAnswerKind.Dropped } =>
            "Связь с ФР оборвалась. Повторите.",
        FiscatNoAnswer { Kind: FiscatNoAnswerKind.Busy } =>
            "ФР занят: его сейчас использует другая касса. Повторите через несколько секунд.",
        FiscatNoAnswer =>
            $"По адресу {address} отвечает не фискальный регистратор. Проверьте адрес; порт ФР — {Number(FiscatProtocol.DefaultPort)}.",
        _ => string.Empty,
    };

    static string Rejected(FiscatRejected rejected)
    {
        // Known result codes replace the device's own message with a fixed explanation and next
        // step.
        string? known = rejected.Rc switch
        {
            "CORE_IS_BLOCKED" => "ФР заблокирован.",
            "CORE_IS_NOT_ACTIVATED" => "ФР не зарегистрирован. Обратитесь в обслуживающую организацию.",
            "FISCAL_MODULE_EXPIRED" => "Срок фискального модуля истёк. Нужна замена.",
            "OUT_OF_PAPER" => "В ФР закончилась бумага или открыта крышка.",
            "CASH_NOT_ENOUGH" => "На ФР учтено меньше наличных, чем сумма возврата.",
            "SHIFT_TOO_LONG" => "Смена ФР открыта больше 24 часов. Закройте и откройте её: Настройки → «Фискальный регистратор».",
            "DATETIME_ERROR" => "На ФР неверные дата или время.",
            "OUT_OF_DISK_SPACE_ERROR" => "На ФР закончилось место. Обратитесь в поддержку ОФД.",
            _ => null,
        };
        if (known != null) return known;

        // For unknown codes the raw code and the trimmed device message are shown, so support can
        // still identify the failure.
        var message = rejected.Message?.Trim();
        var detail = string.IsNullOrEmpty(message) ? string.Empty : " " + message;
        return $"Ошибка ФР ({rejected.Rc}).{detail} Повторите; если не помогло — выключите и включите ФР.";
    }

    /// <summary>
    /// Unknown codes are shown as they came from the device.
    /// </summary>
    static string TaxType(string code) => code switch
    {
        "GENERAL" => "общий режим",
        "SIMPLIFIED1" => "упрощённый 6%",
        "SIMPLIFIED2" => "упрощённый 13%",
        "SIMPLIFIED3" => "упрощённый 18%",
        "SPECIAL" => "специальный режим",
        "SIMPLIFIED4" => "упрощённый 3%",
        "SIMPLIFIED5" => "упрощённый 6,5%",
        "SIMPLIFIED6" => "упрощённый 9%",
        _ => code,
    };

    static string Commodity(string code) => code switch
    {
        "GOODS" => "товар",
        "SERVICE" => "услуга",
        "JOB" => "работа",
        "ADVANCE" => "аванс",
        _ => code,
    };

    /// <summary>
    /// Форма слова по числу: <paramref name="one"/> для 1, <paramref name="few"/> для 2–4,
    /// <paramref name="many"/> для остальных и для 11–14.
    /// </summary>
    internal static string Plural(long n, string one, string few, string many)
    {
        // Examples: 1, 21 and 101 take one; 2, 23 and 104 take few; 11, 12, 111 and 0 take many.
        // Negative numbers always take many, since their remainders are negative.
        var mod100 = n % 100;
        var mod10 = n % 10;
        return mod100 is >= 11 and <= 14 ? many
            : mod10 == 1 ? one
            : mod10 is >= 2 and <= 4 ? few
            : many;
    }

    /// <summary>
    /// The Unix time is converted into the given zone so dates and times match the cashier's local
    /// clock rather than UTC.
    /// </summary>
    internal static DateTimeOffset At(long epochSec, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(epochSec), zone);

    /// <summary>
    /// Invariant culture, so numbers never get culture-specific digit grouping or symbols.
    /// </summary>
    static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Сроки ожидания ФР в миллисекундах.
/// </summary>
public sealed record FiscatTiming
{
    /// <summary>Сетевое подключение.</summary>
    public int ConnectTimeoutMs { get; init; } = 4000;

    /// <summary>Пишущие команды.</summary>
    public int WriteTimeoutMs { get; init; } = 10000;

    /// <summary>Короткий статус.</summary>
    public int StatusReadTimeoutMs { get; init; } = 10000;

    /// <summary>
    /// Длинный статус, открытый документ, промежуточные итоги и отчёт о закрытии смены.
    /// </summary>
    public int DocumentReadTimeoutMs { get; init; } = 60000;

    /// <summary>
    /// Пауза между повторами, когда ФР занят.
    /// </summary>
    public int BusyRetryDelayMs { get; init; } = 700;

    /// <summary>Общий срок повторов на один вызов, когда ФР занят.</summary>
    public int BusyRetryBudgetMs { get; init; } = 15000;

    /// <summary>
    /// Every timeout, the retry delay and the retry budget must be positive. Zero or a negative
    /// value throws ArgumentException.
    /// </summary>
    internal void Validate()
    {
        if (ConnectTimeoutMs <= 0 || WriteTimeoutMs <= 0 || StatusReadTimeoutMs <= 0
            || DocumentReadTimeoutMs <= 0 || BusyRetryDelayMs <= 0 || BusyRetryBudgetMs <= 0)
        {
            throw new ArgumentException("Сроки ожидания должны быть больше нуля");
        }
    }
}
