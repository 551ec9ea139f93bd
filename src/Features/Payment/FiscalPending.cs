using System.Text.Json.Nodes;
using EldeVex.Core.Fiscal;

namespace EldeVex.Features.Payment;

/// <summary>
/// Чек, отправленный в КП, но ещё без подтверждения пробитым документом (<c>ccData.receipt</c>).
/// Хранится на POS вместе с номером чека и суммой чека. <see cref="Params"/> — параметры оплаты,
/// либо <c>null</c>, если они неизвестны.
/// </summary>
public sealed record FiscalPending(
    string ExternalId,
    long? ReceiptNumber,
    long? Sum,
    FiscalPayParams? Params);
