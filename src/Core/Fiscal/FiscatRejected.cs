namespace EldeVex.Core.Fiscal;

/// <summary>ФР явно отклонил команду кодом rc.</summary>
public sealed record FiscatRejected(string Rc, string Message) : FiscatFailure
{
    /// <summary>Машиночитаемая метка отказа для журнала и поддержки без перепечатки кода вручную.</summary>
    public override string Code => Rc;
}
