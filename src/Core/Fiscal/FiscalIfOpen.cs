namespace EldeVex.Core.Fiscal;

/// <summary>Что делать при открытии смены, если смена на ФР уже открыта.</summary>
public enum FiscalIfOpen
{
    /// <summary>Вернуть «смена уже открыта» и спросить кассира.</summary>
    Ask,

    /// <summary>Оставить открытую смену ФР.</summary>
    Keep,

    /// <summary>Закрыть открытую смену (Z-отчёт) и открыть новую.</summary>
    Restart,
}
