namespace EldeVex.Features.Shell;

public enum FiscalStripKind
{
    SyncQueue,
    FiscalDebt,
    PaymentStuck,
    AgentOffline,
    RecoveryInterrupted,
    RelinkRequired,
    UnpaidReceipt,
    RefundUnknown,
    RefundDue,
    ShiftExpired,
    ShiftExpiresSoon,
    ShiftNotClosed,
    CashNotAdded,
    CashUnconfirmed,
    RemovalUnconfirmed,
    ShiftNotOpened,

    // The shell routes strips by these names: a refund strip opens the refund screen, a table's
    // unpaid receipt its payment (or the shift tab).
    Check = RefundUnknown,
    CheckResolved = RefundDue,
    Shift = UnpaidReceipt,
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
