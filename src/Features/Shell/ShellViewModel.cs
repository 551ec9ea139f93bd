namespace EldeVex.Features.Shell;

public enum FiscalStripKind
{
    SyncQueue,
    FiscalDebt,
    PaymentStuck,
    AgentOffline,
    RecoveryInterrupted,
    RelinkRequired,
}

/// <summary>
/// Urgent selects the urgent banner style; TableId and TaskId default to null.
/// </summary>
public sealed record FiscalStrip(
    FiscalStripKind Kind,
    string Text,
    string ActionTitle,
    bool Urgent,
    string? TableId = null,
    string? TaskId = null);
