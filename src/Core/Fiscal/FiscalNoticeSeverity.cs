namespace EldeVex.Core.Fiscal;

/// <summary>
/// Тяжесть предупреждения ФР. Порядок значений важен: предупреждения сортируются по нему,
/// самые тяжёлые первыми (<see cref="FiscalStatusChecks.Notices"/>).
/// </summary>
public enum FiscalNoticeSeverity
{
    /// <summary>Продажа невозможна, нужен специалист.</summary>
    Stop,

    /// <summary>Продажа остановлена, пока кассир не устранит причину.</summary>
    Action,

    /// <summary>Только предупреждение: продажа идёт.</summary>
    Warning,
}
