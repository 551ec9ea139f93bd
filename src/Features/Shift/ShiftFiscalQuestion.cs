namespace EldeVex.Features.Shift;

/// <summary>
/// Варианты фискального вопроса по кассовой смене.
/// </summary>
public abstract record ShiftFiscalQuestion
{
    /// <summary>
    /// Private constructor keeps the set closed: only the nested records can derive from it.
    /// </summary>
    private ShiftFiscalQuestion()
    {
    }

    public sealed record Unpaid : ShiftFiscalQuestion;

    public sealed record AlreadyOpen(long? OpenedAtEpochSec) : ShiftFiscalQuestion;

    public sealed record CloseProblem(string Message) : ShiftFiscalQuestion;
}
