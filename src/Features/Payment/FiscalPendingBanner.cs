namespace EldeVex.Features.Payment;

/// <summary>Предупреждение о пробитом, но не оплаченном чеке.</summary>
/// <param name="Text">Текст для оператора.</param>
/// <param name="SameSum">Сумма чека совпадает с суммой к оплате или неизвестна.</param>
public sealed record FiscalPendingBanner(string Text, bool SameSum);
