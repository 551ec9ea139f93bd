namespace EldeVex.Features.Payment;

/// <summary>
/// Подготовленное к отправке чтение чека (состояние, не коллекция условий): либо собран чек к отправке,
/// либо отказ — с пояснением оператору.
/// </summary>
public abstract record FiscalDraft
{
    /// <summary>
    /// The private constructor means only the nested Ready and Invalid records can derive from this
    /// type.
    /// </summary>
    private FiscalDraft()
    {
    }

    public sealed record Ready(EldeVex.Core.Fiscal.FiscalSale Sale) : FiscalDraft;

    public sealed record Invalid(string Message) : FiscalDraft;
}
