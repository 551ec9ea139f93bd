namespace EldeVex.Features.Shift;

/// <summary>
/// Неоплаченный чек: внешний идентификатор, стол, номер чека, сумма и время печати.
///
/// Запись — полное равенство: совпадать должны все поля.
/// </summary>
public sealed record UnpaidReceipt(
    string ExternalId,
    string? TableId,
    string? TableNumber,
    long? ReceiptNumber,
    long? Sum,
    long PrintedAtMs);
