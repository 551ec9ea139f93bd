namespace EldeVex.Core.Acquiring;

/// <summary>
/// Исход операции на терминале: одобрено (с реквизитами для чека и возврата) или отказано
/// (с причиной для кассира). Номер карты здесь только замаскированный.
/// </summary>
public sealed class TerminalResult
{
    public TerminalResult(string provider, bool approved, string? reference, string? authCode, string? maskedPan,
        string? cardHolder, string? receipt, string? terminalId, string? displayText, string? declineReason)
    {
        Provider = provider;
        Approved = approved;
        Reference = reference;
        AuthCode = authCode;
        MaskedPan = maskedPan;
        CardHolder = cardHolder;
        Receipt = receipt;
        TerminalId = terminalId;
        DisplayText = displayText;
        DeclineReason = declineReason;
    }

    /// <summary>Отказ: <paramref name="text"/> — причина для кассира, <paramref name="code"/> — код ответа.</summary>
    public static TerminalResult Declined(string provider, string text, string code, string? terminalId)
    {
        return new TerminalResult(provider, approved: false, reference: null, authCode: null, maskedPan: null,
            cardHolder: null, receipt: null, terminalId: terminalId, displayText: code, declineReason: text);
    }

    /// <summary>Провайдер эквайринга (ключ настроек: inpas, manual…).</summary>
    public string Provider { get; }

    public bool Approved { get; }

    /// <summary>RRN операции — по нему отменяют и возвращают оплату.</summary>
    public string? Reference { get; }

    public string? AuthCode { get; }

    /// <summary>Номер карты: первые шесть, звёздочки, последние четыре.</summary>
    public string? MaskedPan { get; }

    public string? CardHolder { get; }

    /// <summary>Чек терминала (слип), готовый к печати.</summary>
    public string? Receipt { get; }

    public string? TerminalId { get; }

    /// <summary>Код ответа терминала: код хоста, а без него — статус операции.</summary>
    public string? DisplayText { get; }

    /// <summary>Причина отказа для кассира; у одобренной операции — <c>null</c>.</summary>
    public string? DeclineReason { get; }
}
