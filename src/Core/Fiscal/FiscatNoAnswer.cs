namespace EldeVex.Core.Fiscal;

/// <summary>Исход исполнения так и не стал известен — ФР мог уже выполнить команду.</summary>
public sealed record FiscatNoAnswer(FiscatNoAnswerKind Kind, string Detail, bool RequestMayHaveReached) : FiscatFailure
{
    /// <summary>Машиночитаемая метка причины для журнала и поддержки.</summary>
    public override string Code => FiscatNoAnswerKinds.Code(Kind);
}
