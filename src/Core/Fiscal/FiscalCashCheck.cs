namespace EldeVex.Core.Fiscal;

/// How the one-shot fiscal /cash check for a drop's out-amount resolved. The check runs after the
/// drop is already recorded and banked (the space's drop fiscal mode), so every fiscal outcome is
/// "recorded + follow up": the operator gets the bank envelope, and a QR only when a removal
/// document actually sits on the fiscal (`Done.Amount` > 0).
public abstract record FiscalCashOutcome
{
    /// <summary>
    /// Private so only the nested records below can derive from it; any outside subclass fails to
    /// compile, so every non-null outcome is exactly NotNeeded, Done, Failed or Unknown, and a
    /// switch over those four covers them all.
    /// </summary>
    private FiscalCashOutcome()
    {
    }

    /// No fiscal integration, or the drop has no out-amount to check — nothing to record.
    public sealed record NotNeeded : FiscalCashOutcome;

    /// An e-document was sought: `Amount` is what its QR document must carry — 0 when nothing
    /// was removed ("we checked"), or the removal total when one sits on the fiscal.
    public sealed record Done(long Amount) : FiscalCashOutcome;

    /// The fiscal refused us (unplugged, agent down) — not a QR receipt by design.
    public sealed record Failed(long Amount, string Message, string? Rc = null) : FiscalCashOutcome;

    /// No answer that can be trusted — outage, timeout, stale Unknown record.
    public sealed record Unknown(long Amount, string ExternalId, string? Message = null) : FiscalCashOutcome;
}

public sealed record FiscalRemovalDue(string ExternalId, long Amount, string Note, bool Unconfirmed);
