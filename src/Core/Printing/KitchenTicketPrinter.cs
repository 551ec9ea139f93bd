using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Листы официантов. Сервер сообщает о них по сокету кассы (и отдаёт по REST после
/// переподключения); касса забирает те, что может напечатать, печатает каждый один раз
/// (<see cref="TicketLedger"/>), подтверждает напечатанное и возвращает не напечатанное.
/// Остальные кадры сокета — сигналы живого обновления экрана, они уходят дальше.
/// </summary>
public sealed class KitchenTicketPrinter : IDisposable
{
    private static readonly TimeSpan[] ReconnectDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    /// <summary>Как часто сверяться с сервером, даже если сокет молчит: продлить захват, дослать подтверждения.</summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private static readonly JsonSerializerOptions FrameOptions = AppJsonContext.CreateOptions();

    private readonly KitchenTicketsApi _api;
    private readonly PrintService _print;
    private readonly Func<Uri?> _socketUrl;
    private readonly Connectivity _net;
    private readonly TicketLedger _ledger;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>Один проход забора листов за раз: иначе два кадра подряд забирали бы одно и то же.</summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _started;

    /// <summary>Пришли новые позиции от официанта — звонок кассиру.</summary>
    public event Action? WaiterItemsArrived;

    /// <summary>Сервер сообщил об изменении: тип («order.*», «shift.*», «fiscal.tasks»), стол, источник.</summary>
    public event Action<string, string?, string?>? ServerChanged;

    /// <summary>
    /// Экран надо перечитать целиком: сокет переподключился (true) — сигналы за время
    /// обрыва потеряны — или сервер попросил сам (false).
    /// </summary>
    public event Action<bool>? ResyncNeeded;

    public KitchenTicketPrinter(KitchenTicketsApi api, PrintService print, Func<Uri?> socketUrl,
                                Connectivity net, string ledgerPath)
    {
        _api = api;
        _print = print;
        _socketUrl = socketUrl;
        _net = net;
        _ledger = new TicketLedger(ledgerPath);
    }

    /// <summary>Учёт листов на диске — свой у каждого заведения.</summary>
    public static string LedgerPathFor(string account)
        => Path.Combine(AppPaths.DataDirectory, "kitchen-tickets-" + AppPaths.SafeName(account) + ".json");

    public void Start()
    {
        if (_started) return;
        _started = true;
        _net.BecameOnline += Wake;
        var ct = _stop.Token;
        _ = Task.Run(() => ListenAsync(ct), ct);
        _ = Task.Run(() => WatchAsync(ct), ct);
    }

    /// <summary>Дописать учёт листов на диск. На выходе из программы.</summary>
    public void FlushState() => _ledger.Flush();

    public void Dispose()
    {
        _net.BecameOnline -= Wake;
        if (!_stop.IsCancellationRequested) _stop.Cancel();
        _ledger.Flush();
    }

    private void Wake() => _wake.TrySetResult();

    // ------------------------------------------------------------- сокет

    private async Task ListenAsync(CancellationToken ct)
    {
        var everConnected = false;
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            Uri? url = null;
            try { url = _socketUrl(); }
            catch (Exception ex) { AppLog.Debug("tickets", "адрес сокета: " + ex.Message); }

            if (url is not null)
            {
                try
                {
                    using var socket = new ClientWebSocket();
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        connect.CancelAfter(ConnectTimeout);
                        await socket.ConnectAsync(url, connect.Token).ConfigureAwait(false);
                    }
                    failures = 0;
                    AppLog.Info("tickets", everConnected ? "сокет кассы переподключён" : "сокет кассы подключён");
                    if (everConnected) ResyncNeeded?.Invoke(true);
                    everConnected = true;
                    // Листы, пришедшие, пока сокета не было, забираются по REST.
                    _ = Task.Run(() => SyncAsync(ct), ct);
                    await ReceiveAsync(socket, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("tickets", "сокет кассы: " + ex.Message);
                }
            }

            var delay = ReconnectDelays[Math.Min(failures++, ReconnectDelays.Length - 1)];
            await PauseAsync(delay, ct).ConfigureAwait(false);
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var part = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (part.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (part.MessageType == WebSocketMessageType.Text) await OnFrameAsync(text, ct).ConfigureAwait(false);
        }
    }

    private async Task OnFrameAsync(string text, CancellationToken ct)
    {
        KitchenTicketsFrameDto? frame;
        try
        {
            frame = JsonSerializer.Deserialize<KitchenTicketsFrameDto>(text, FrameOptions);
        }
        catch (JsonException ex)
        {
            AppLog.Debug("tickets", "кадр сокета не разобран: " + ex.Message);
            return;
        }
        if (frame is null || frame.Type.Length == 0) return;

        switch (frame.Type)
        {
            case "tickets":
                // Кадр без самих листов — только повод спросить сервер.
                if (frame.Tickets is not { Count: > 0 } tickets)
                {
                    await SyncAsync(ct).ConfigureAwait(false);
                    break;
                }
                try
                {
                    await TakeAsync(tickets, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    AppLog.Debug("tickets", "листы официантов не забраны: " + ex.Message);
                }
                break;
            case "resync":
                ResyncNeeded?.Invoke(false);
                break;
            default:
                ServerChanged?.Invoke(frame.Type, frame.TableId, frame.Source);
                break;
        }
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await PauseAsync(WatchdogInterval, ct).ConfigureAwait(false);
            if (!ct.IsCancellationRequested) await SyncAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task PauseAsync(TimeSpan delay, CancellationToken ct)
    {
        var wake = _wake;
        try
        {
            await Task.WhenAny(Task.Delay(delay, ct), wake.Task).ConfigureAwait(false);
        }
        finally
        {
            if (wake.Task.IsCompleted)
                Interlocked.CompareExchange(ref _wake, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), wake);
        }
    }

    // ------------------------------------------------------------- листы

    /// <summary>
    /// Сверка с сервером: дослать подтверждения, продлить захват листов, которые ещё
    /// печатаются, и забрать ждущие.
    /// </summary>
    private async Task SyncAsync(CancellationToken ct)
    {
        try
        {
            var pending = (await _api.PendingAsync(ct).ConfigureAwait(false)).Results;
            var unacked = _ledger.Unacked(pending.Select(t => t.Id));
            if (unacked.Count > 0) await AckAsync(unacked, ct).ConfigureAwait(false);

            var held = _ledger.HeldIds();
            if (held.Count > 0)
            {
                var renewed = await _api.ClaimAsync(held, ct).ConfigureAwait(false);
                var lost = _ledger.Renewed(held, renewed.Claimed);
                if (lost.Count > 0)
                    AppLog.Warn("tickets", $"сервер отдал листы другой кассе, задания печати: {string.Join(", ", lost)}");
            }

            await TakeAsync(pending, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLog.Debug("tickets", "листы официантов не сверены: " + ex.Message);
        }
    }

    /// <summary>Забрать и напечатать предложенные листы, которые этой кассе есть где печатать.</summary>
    private async Task TakeAsync(IReadOnlyList<KitchenTicketDto> offered, CancellationToken ct)
    {
        await _sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var printable = offered.Where(CanPrint).ToList();
            var ids = _ledger.BeginClaim(printable.Select(t => t.Id).Distinct());
            if (ids.Count == 0) return;

            ClaimKitchenTicketsResponseDto answer;
            try
            {
                answer = await _api.ClaimAsync(ids, ct).ConfigureAwait(false);
            }
            catch
            {
                _ledger.ClaimFailed(ids);
                throw;
            }

            var known = answer.Tickets.Concat(printable)
                .GroupBy(t => t.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var kitchen = false;
            foreach (var id in _ledger.Claimed(ids, answer.Claimed))
            {
                if (!known.TryGetValue(id, out var ticket))
                {
                    _ledger.Abandon(id, forGood: false);
                    continue;
                }
                var jobs = Print(ticket);
                if (jobs.Count == 0)
                {
                    // Печатать некуда (все принтеры уже напечатали его прошлой попыткой).
                    _ledger.MarkPrinted(id);
                    await AckAsync([id], ct).ConfigureAwait(false);
                    continue;
                }
                _ledger.Track(id, jobs.Select(j => j.Ticket.Id));
                foreach (var job in jobs) _ = FollowAsync(id, job, ct);
                kitchen |= !IsKind(ticket, "precheck") && !IsKind(ticket, "payment");
            }
            if (kitchen) WaiterItemsArrived?.Invoke();
        }
        finally
        {
            _sync.Release();
        }
    }

    private bool CanPrint(KitchenTicketDto ticket) =>
        IsKind(ticket, "precheck") ? _print.CanPrintPrecheck()
        : IsKind(ticket, "payment") ? _print.CanPrintWaiterReceipt()
        : _print.CanPrintTicket(ReceiptOrders.FromTicket(ticket));

    /// <summary>Лист в печать, кроме принтеров, где он уже напечатан прошлой попыткой.</summary>
    private IReadOnlyList<SubmittedJob> Print(KitchenTicketDto ticket)
    {
        var order = ReceiptOrders.FromTicket(ticket);
        var except = _ledger.PrintedOn(ticket.Id);
        if (IsKind(ticket, "precheck")) return _print.EnqueueWaiterPrecheck(order, except);
        if (IsKind(ticket, "payment"))
            return _print.AfterWaiterPayment(order, PaymentMethods.Parse(ticket.PaymentMethod), except);
        // Позиции листа не должны выйти второй раз, когда касса сама напечатает добавленное.
        _print.ReserveTicket(order);
        return _print.DispatchTicket(order, except);
    }

    private async Task FollowAsync(string id, SubmittedJob job, CancellationToken ct)
    {
        var outcome = await job.Ticket.Completion.ConfigureAwait(false);
        try
        {
            var verdict = _ledger.JobFinished(id, job.Profile.Id, outcome);
            if (verdict == TicketVerdict.Ack)
                await AckAsync([id], ct).ConfigureAwait(false);
            else if (verdict is TicketVerdict.Release or TicketVerdict.ReleaseForGood)
                await _api.ReleaseAsync([id], ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Не возвращённый лист сервер вернёт сам, когда истечёт захват.
            AppLog.Debug("tickets", $"лист {id} не возвращён серверу: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Подтвердить напечатанное. Не дошло — дошлёт следующая сверка.</summary>
    private async Task AckAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        try
        {
            await _api.AckAsync(ids, ct).ConfigureAwait(false);
            _ledger.Acked(ids);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Debug("tickets", $"подтверждение листов {string.Join(", ", ids)} не дошло: {ex.Message}");
        }
    }

    private static bool IsKind(KitchenTicketDto ticket, string kind) =>
        string.Equals(ticket.Kind, kind, StringComparison.OrdinalIgnoreCase);
}
