namespace EldeVex.Core.Fiscal;

/// <summary>
/// How this attempt relates to the till's persisted shift. Steps that act on the till consume
/// an existing value instead of each re-reading it.
/// </summary>
public abstract record FiscalAttempt
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these three cases are the
    /// whole set.
    /// </summary>
    private FiscalAttempt()
    {
    }

    /// <summary>Normal path: print, remove, settle.</summary>
    public sealed record Normal : FiscalAttempt;

    /// <summary>Deliberately not printed; settles and removes immediately.</summary>
    public sealed record Skip(string Reason, string? Rc) : FiscalAttempt;

    /// <summary>The shift on the till has to be restarted before printing again.</summary>
    public sealed record RestartShift : FiscalAttempt;
}
