namespace EldeVex.Core.Acquiring;

/// <summary>
/// Терминал, не подключённый к кассе: сумму кассир набирает на нём сам, касса принимает
/// оплату, отмену и возврат как проведённые. Проверки связи и сверки у него нет.
/// </summary>
public sealed class ManualTerminal : IAcquiringTerminal
{
    const string Provider = "manual";

    public static ManualTerminal Instance { get; } = new();

    ManualTerminal()
    {
    }

    public Task<TerminalResult> PurchaseAsync(decimal amount, string operationKey, CancellationToken cancellationToken = default)
        => Accepted(cancellationToken);

    public Task<TerminalResult> CancelAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default)
        => Accepted(cancellationToken);

    public Task<TerminalResult> RefundAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default)
        => Accepted(cancellationToken);

    public Task<TerminalResult> TestLinkAsync(CancellationToken cancellationToken = default)
        => Task.FromException<TerminalResult>(new TerminalException(TerminalException.Kind.Config,
            "Терминал не подключён к кассе — связь проверяйте на самом терминале"));

    public Task<TerminalResult> SettlementAsync(CancellationToken cancellationToken = default)
        => Task.FromException<TerminalResult>(new TerminalException(TerminalException.Kind.Config,
            "Терминал не подключён к кассе — сверку итогов проводите на самом терминале"));

    static Task<TerminalResult> Accepted(CancellationToken cancellationToken)
    {
        // Nothing to wait for: the cashier has already run the card on the terminal.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new TerminalResult(Provider, approved: true, reference: null, authCode: null,
            maskedPan: null, cardHolder: null, receipt: null, terminalId: null, displayText: null, declineReason: null));
    }
}
