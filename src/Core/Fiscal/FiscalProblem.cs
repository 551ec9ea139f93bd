namespace EldeVex.Core.Fiscal;

/// <summary>
/// What went wrong, and whether the cashier may retry or skip it.
/// </summary>
public sealed record FiscalProblem(FiscalProblemKind Kind, string Message, string? Rc, bool Retryable, bool CanSkip);

/// <summary>
/// How a sale met its fiscalization requirement.
/// </summary>
public abstract record FiscalSaleOutcome(EldeVex.Core.Networking.Dto.FiscalPayDto? Pay)
{
    /// <summary>The sale was fiscalized, possibly reusing an earlier receipt.</summary>
    public sealed record Fiscalized(
        EldeVex.Core.Networking.Dto.FiscalPayDto Data,
        string ExternalId,
        string? PayKey,
        bool Reused) : FiscalSaleOutcome(Data);

    /// <summary>The sale needed no fiscalization.</summary>
    public sealed record NotRequired(EldeVex.Core.Networking.Dto.FiscalPayDto Data) : FiscalSaleOutcome(Data);

    /// <summary>Fiscalization was skipped.</summary>
    public sealed record Skipped(EldeVex.Core.Networking.Dto.FiscalPayDto Data) : FiscalSaleOutcome(Data);

    /// <summary>No sale at all, because of the given problem.</summary>
    public sealed record Stopped(FiscalProblem Problem) : FiscalSaleOutcome((EldeVex.Core.Networking.Dto.FiscalPayDto?)null);
}
