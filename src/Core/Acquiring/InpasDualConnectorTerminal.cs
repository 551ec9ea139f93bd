using System.Globalization;
using System.Net.Http.Headers;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Acquiring;

/// <summary>
/// Терминал INPAS через службу DualConnector: запрос DC1000SB уходит HTTP POST'ом в windows-1251
/// на адрес службы из настроек, ответ службы — исход операции на терминале.
/// </summary>
public sealed class InpasDualConnectorTerminal : IAcquiringTerminal
{
    const string Category = "ACQUIRING";
    const string Provider = "inpas";
    const string DefaultServiceUrl = "http://127.0.0.1:9015/";
    const int DefaultTimeoutSec = 120;

    /// <summary>Запас сверх тайм-аута операции: служба сама отвечает ошибкой по его истечении.</summary>
    static readonly TimeSpan ReplyGrace = TimeSpan.FromSeconds(15);

    // One client for every terminal built with client: null; each request sets its own deadline.
    static readonly HttpClient SharedClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    readonly HttpClient _client;
    readonly string _serviceUrl;
    readonly int _timeoutSec;
    readonly string? _terminalId;

    public InpasDualConnectorTerminal(AcquiringSettingsDto settings, HttpClient? client)
    {
        _client = client ?? SharedClient;
        _serviceUrl = string.IsNullOrWhiteSpace(settings.ServiceUrl) ? DefaultServiceUrl : settings.ServiceUrl.Trim();
        _timeoutSec = settings.TimeoutSec is > 0 and var seconds ? seconds : DefaultTimeoutSec;
        _terminalId = string.IsNullOrWhiteSpace(settings.Terminal?.TerminalId) ? null : settings.Terminal.TerminalId.Trim();
    }

    public Task<TerminalResult> PurchaseAsync(decimal amount, string operationKey, CancellationToken cancellationToken = default)
        => RunAsync(InpasDcCodec.OpPurchase, amount, reference: null, operationKey, cancellationToken);

    public Task<TerminalResult> CancelAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default)
        => RunAsync(InpasDcCodec.OpCancel, amount, reference, operationKey, cancellationToken);

    public Task<TerminalResult> RefundAsync(decimal amount, string reference, string operationKey,
        CancellationToken cancellationToken = default)
        => RunAsync(InpasDcCodec.OpRefund, amount, reference, operationKey, cancellationToken);

    public Task<TerminalResult> TestLinkAsync(CancellationToken cancellationToken = default)
        => RunAsync(InpasDcCodec.OpTestLink, amount: null, reference: null, UniqueKey(), cancellationToken);

    public Task<TerminalResult> SettlementAsync(CancellationToken cancellationToken = default)
        => RunAsync(InpasDcCodec.OpSettlement, amount: null, reference: null, UniqueKey(), cancellationToken);

    async Task<TerminalResult> RunAsync(string operation, decimal? amount, string? reference, string operationKey,
        CancellationToken cancellationToken)
    {
        var fields = new List<InpasField> { new(InpasDcCodec.FieldOperation, operation) };
        var kopecks = amount is decimal sum ? Kopecks(sum) : null;
        if (kopecks is not null)
        {
            fields.Add(new(InpasDcCodec.FieldAmount, kopecks));
            fields.Add(new(InpasDcCodec.FieldCurrency, InpasDcCodec.CurrencyRub));
        }
        // Cancel and refund find the original payment on the terminal by its RRN.
        if (operation is InpasDcCodec.OpCancel or InpasDcCodec.OpRefund)
        {
            fields.Add(new(InpasDcCodec.FieldRrn, string.IsNullOrWhiteSpace(reference)
                ? throw new TerminalException(TerminalException.Kind.Config, "Нет RRN исходной оплаты — операцию проведите на самом терминале")
                : reference.Trim()));
        }
        if (_terminalId is not null)
        {
            fields.Add(new(InpasDcCodec.FieldTerminalId, _terminalId));
        }
        // The operation code is part of the seed, so a purchase and its cancel under one key get
        // different sessions, while a repeat of the same operation keeps its session.
        var session = InpasDcCodec.SessionId(operation + ":" + operationKey);
        var request = InpasDcCodec.BuildRequest(fields, _timeoutSec, session);

        AppLog.Info(Category, $"Inpas DC: операция {operation}, сессия {session}" + (kopecks is null ? string.Empty : $", сумма {kopecks} коп."));
        var (body, charset) = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        try
        {
            // The codec takes null for a missing charset and for no configured terminal id.
            var result = InpasDcCodec.ToResult(InpasDcCodec.Parse(body, charset!), Provider, _terminalId!);
            AppLog.Info(Category, result.Approved
                ? $"Inpas DC: операция {operation} одобрена, RRN {result.Reference}"
                : $"Inpas DC: операция {operation} отклонена: {result.DeclineReason}");
            return result;
        }
        catch (TerminalException error)
        {
            AppLog.Warn(Category, $"Inpas DC: операция {operation} без исхода ({error.Failure}): {error.Message}");
            throw;
        }
    }

    async Task<(byte[] Body, string? Charset)> SendAsync(string request, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(_serviceUrl, UriKind.Absolute, out var serviceUri)
            || (serviceUri.Scheme != Uri.UriSchemeHttp && serviceUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new TerminalException(TerminalException.Kind.Config, $"Адрес службы Inpas DC «{_serviceUrl}» — не http-адрес");
        }
        using var content = new ByteArrayContent(CyrillicEncoding.Cp1251.GetBytes(request));
        content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "windows-1251" };

        // The service answers by itself once the operation timeout passes; the grace covers that reply.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var wait = TimeSpan.FromSeconds(_timeoutSec) + ReplyGrace;
        deadline.CancelAfter(wait);
        try
        {
            using var response = await _client.PostAsync(serviceUri, content, deadline.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
            // An error status with an empty body carries nothing to parse; with a body, the
            // service's own errorcode says more than the status line.
            if (!response.IsSuccessStatusCode && body.Length == 0)
            {
                throw new TerminalException(TerminalException.Kind.Transport,
                    $"Служба Inpas DC ответила ошибкой HTTP {(int)response.StatusCode}");
            }
            return (body, response.Content.Headers.ContentType?.CharSet);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            AppLog.Warn(Category, $"Inpas DC: нет ответа службы за {wait.TotalSeconds:0} с");
            throw new TerminalException(TerminalException.Kind.Timeout,
                "Служба Inpas DC не ответила вовремя — проверьте исход операции по чеку терминала");
        }
        catch (HttpRequestException error)
        {
            AppLog.Warn(Category, $"Inpas DC: служба {serviceUri} недоступна: {error.Message}");
            throw new TerminalException(TerminalException.Kind.Transport,
                $"Служба Inpas DC недоступна по адресу {serviceUri} — проверьте, что она запущена", error);
        }
    }

    /// <summary>Сумма поля 0 — целые копейки, без разделителей.</summary>
    static string Kopecks(decimal amount)
    {
        if (amount <= 0)
        {
            throw new TerminalException(TerminalException.Kind.Config, "Сумма операции на терминале должна быть больше нуля");
        }
        return decimal.ToInt64(decimal.Round(amount * 100m, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
    }

    static string UniqueKey() => Guid.NewGuid().ToString("N");
}
