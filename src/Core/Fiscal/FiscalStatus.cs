using System;
using System.Collections.Generic;

namespace EldeVex.Core.Fiscal;

/// <summary>Разобранный ответ фискального регистратора о состоянии устройства.</summary>
/// <remarks>
/// Время ФН и устройства передаётся числом секунд по системной эпохе.
/// </remarks>
public sealed record FiscalStatus
{
    /// <summary>Заводской номер устройства.</summary>
    public string SerialNumber { get; init; } = string.Empty;

    /// <summary>Модель устройства.</summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>Версия встроенного ПО.</summary>
    public string Revision { get; init; } = string.Empty;

    /// <summary>Устройство зарегистрировано в ФНС. <b>По умолчанию true</b>.</summary>
    public bool Registered { get; init; } = true;

    /// <summary>Устройство заблокировано.</summary>
    public bool Blocked { get; init; }

    /// <summary>Причина блокировки при выставленном <see cref="Blocked"/>.</summary>
    public string ReasonForBlocking { get; init; } = string.Empty;

    /// <summary>Смена открыта.</summary>
    public bool ShiftOpen { get; init; }

    /// <summary>Номер смены.</summary>
    public long? ShiftNumber { get; init; }

    /// <summary>Номер последнего оформленного фискального документа.</summary>
    public long? LastFdNumber { get; init; }

    /// <summary>ЗН ФН.</summary>
    public string FnNumber { get; init; } = string.Empty;

    /// <summary>Дата окончания действия ФН, секунды по системной эпохе; null — срок недоступен.</summary>
    public long? FnLifetimeEpochSec { get; init; }

    /// <summary>Дней до окончания срока ФН; null — срок недоступен.</summary>
    public long? FnLifetimeInDays { get; init; }

    /// <summary>Очередь документов к передаче в ОФД.</summary>
    public long QueueCount { get; init; }

    /// <summary>Связь с ОФД. По умолчанию true.</summary>
    public bool Online { get; init; } = true;

    /// <summary>Наличность в денежном ящике.</summary>
    public long? CashBalance { get; init; }

    /// <summary>Начало смены, секунды по системной эпохе.</summary>
    public long? ShiftOpenedAtEpochSec { get; init; }

    /// <summary>Конец смены, секунды по системной эпохе.</summary>
    public long? ShiftExpiresAtEpochSec { get; init; }

    /// <summary>Крышка устройства открыта.</summary>
    public bool CoverOpen { get; init; }

    /// <summary>В печатающем устройстве лента есть. По умолчанию true.</summary>
    public bool PaperPresent { get; init; } = true;

    /// <summary>Текущее время устройства, секунды по системной эпохе.</summary>
    public long? DeviceTimeEpochSec { get; init; }

    /// <summary>Налоговые режимы, включённые в ККТ.</summary>
    public IReadOnlyList<string> TaxCodes { get; init; } = Array.Empty<string>();

    /// <summary>Признаки способа расчёта, разрешённые в ККТ.</summary>
    public IReadOnlyList<string> CommodityCodes { get; init; } = Array.Empty<string>();

    /// <summary>Наименование организации из ФН.</summary>
    public string OrgName { get; init; } = string.Empty;

    /// <summary>ИНН из ФН.</summary>
    public string Inn { get; init; } = string.Empty;

    /// <summary>Регистрационный номер из ФН.</summary>
    public string RegNumber { get; init; } = string.Empty;
}
