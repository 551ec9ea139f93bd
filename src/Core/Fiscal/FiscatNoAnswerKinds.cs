/*
 * Maps FiscatNoAnswerKind values to fixed uppercase codes and declares an abstract failure record
 * that exposes a Code.
 */
namespace EldeVex.Core.Fiscal;

public static class FiscatNoAnswerKinds
{
    /// <summary>
    /// Any value not listed falls back to BAD_RESPONSE.
    /// </summary>
    public static string Code(this FiscatNoAnswerKind kind) => kind switch
    {
        FiscatNoAnswerKind.Unreachable => "UNREACHABLE",
        FiscatNoAnswerKind.Timeout => "TIMEOUT",
        FiscatNoAnswerKind.Dropped => "DROPPED",
        FiscatNoAnswerKind.Busy => "BUSY",
        _ => "BAD_RESPONSE",
    };
}

public abstract record FiscatFailure
{
    public abstract string Code { get; }
}
