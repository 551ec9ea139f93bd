namespace EldeVex.Core.Acquiring;

/// <summary>
/// Терминал эквайринга: оплата, отмена, возврат, проверка связи и сверка итогов.
/// Отказ банка — результат с <see cref="TerminalResult.Approved"/> = false; операция без
/// исхода — <see cref="TerminalException"/>; отмена кассиром — <see cref="OperationCanceledException"/>.
/// </summary>
public interface IAcquiringTerminal
{
    /// <summary>
    /// Оплата картой. <paramref name="operationKey"/> — ключ операции (например, заказ и попытка):
    /// повтор с тем же ключом — та же операция на стороне терминала.
    /// </summary>
    Task<TerminalResult> PurchaseAsync(decimal amount, string operationKey, CancellationToken cancellationToken = default);

    /// <summary>Отмена оплаты по её RRN (<see cref="TerminalResult.Reference"/>).</summary>
    Task<TerminalResult> CancelAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default);

    /// <summary>Возврат на карту по RRN исходной оплаты.</summary>
    Task<TerminalResult> RefundAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default);

    /// <summary>Проверка связи терминала с банком.</summary>
    Task<TerminalResult> TestLinkAsync(CancellationToken cancellationToken = default);

    /// <summary>Сверка итогов (закрытие дня на терминале).</summary>
    Task<TerminalResult> SettlementAsync(CancellationToken cancellationToken = default);
}
