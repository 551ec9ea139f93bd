namespace EldeVex.Core.Models;

/// <summary>Ставка НДС и признак предмета расчёта блюда для чека ФР; null — по умолчанию точки.</summary>
public sealed record DishFiscalCodes(string? VatCode, string? Commodity);
