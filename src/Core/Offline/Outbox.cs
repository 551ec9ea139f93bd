using System.Text.Json;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Offline;

/// <summary>
/// Очередь записей, сделанных без связи. Хранится файлом на заведение; когда связь есть,
/// операции уходят на сервер строго по порядку, каждая со своим неизменным ключом
/// идемпотентности. Сбой связи останавливает отправку до следующего раза; отказ сервера
/// выводит операцию из очереди в список отвергнутых.
/// </summary>
public sealed class Outbox : IDisposable
{
    private readonly TablesApi _tables;
    private readonly OrdersApi _orders;
    private readonly SyncApi _sync;
    private readonly Connectivity _net;
    private readonly string _path;
    private readonly Lock _gate = new();
    private Task _flush = Task.CompletedTask;
    private bool _flushAgain;
    private readonly List<OutboxOperation> _pending = new();
    private readonly List<OutboxOperation> _rejected = new();
    private Task _diskWrite = Task.CompletedTask;
    private bool _disposed;

    public Outbox(ShiftsApi shifts, TablesApi tables, OrdersApi orders, Connectivity net, string path, SyncApi sync)
    {
        _tables = tables;
        _orders = orders;
        _sync = sync;
        _net = net;
        _path = path;
        _net.BecameOnline += OnBecameOnline;
    }

    /// <summary>Файл очереди заведения в папке данных (не в кэше: кэш чистится по возрасту).</summary>
    public static string PathFor(string account)
        => Path.Combine(AppPaths.DataDirectory, "outbox-" + AppPaths.SafeName(account) + ".json");

    /// <summary>Операция дошла до сервера и убрана из очереди. События очереди приходят на UI-потоке.</summary>
    public event Action<OutboxOperation, OutboxResult>? Applied;
    /// <summary>Сервер отказал навсегда; операция перешла в отвергнутые.</summary>
    public event Action<OutboxOperation>? Rejected;
    /// <summary>Отправка закончилась; аргумент — сколько операций дошло.</summary>
    public event Action<int>? FlushCompleted;
    /// <summary>Текст для кассира.</summary>
    public event Action<string>? Warning;
    /// <summary>Очередь или список отвергнутых поменялись (на UI-потоке).</summary>
    public event Action? QueueChanged;

    public bool HasPending
    {
        get { lock (_gate) return _pending.Count > 0; }
    }

    /// <summary>Копия очереди по порядку отправки.</summary>
    public IEnumerable<OutboxOperation> Pending
    {
        get { lock (_gate) return _pending.ToList(); }
    }

    /// <summary>Отвергнутые сервером операции, пока их не убрали.</summary>
    public IReadOnlyList<OutboxOperation> Failed
    {
        get { lock (_gate) return _rejected.ToList(); }
    }

    /// <summary>Убирает отвергнутую операцию: кассир её разобрал.</summary>
    public void Forget(string id)
    {
        int removed;
        lock (_gate) removed = _rejected.RemoveAll(op => op.Id == id);
        if (removed > 0) Changed(null, "отвергнутая операция убрана: " + id);
    }

    public bool HasPendingFor(string tableKey)
    {
        lock (_gate)
            return _pending.Any(op => op.TableKey == tableKey || op.TargetTableKey == tableKey);
    }

    public bool HasPendingOf(OutboxKind kind)
    {
        lock (_gate) return _pending.Any(op => op.Kind == kind);
    }

    /// <summary>Последняя ждущая операция заказа или null.</summary>
    public OutboxOperation? LastFor(string localId)
    {
        lock (_gate) return _pending.LastOrDefault(op => op.OrderClientRequestId == localId);
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var file = JsonSerializer.Deserialize(File.ReadAllText(_path), AppJsonContext.Default.OutboxFile);
            if (file is null) return;
            lock (_gate)
            {
                _pending.Clear();
                _pending.AddRange(file.Pending ?? []);
                _rejected.Clear();
                _rejected.AddRange(file.Rejected ?? []);
            }
            if (_pending.Count > 0) AppLog.Info("outbox", $"в очереди с прошлого запуска: {_pending.Count}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("outbox", "очередь не прочитана: " + ex.Message);
        }
    }

    public void Enqueue(OutboxOperation op)
    {
        lock (_gate) _pending.Add(op);
        Changed(op, "в очередь");
        SendIfOnline();
    }

    /// <summary>Новое место стола заменяет ещё не ушедшее прежнее место того же стола.</summary>
    public void EnqueueMove(OutboxOperation op)
    {
        lock (_gate)
        {
            var index = _pending.FindIndex(p => p is { Kind: OutboxKind.MoveTable, InFlight: false } && p.TableId == op.TableId);
            if (index >= 0) _pending[index] = op;
            else _pending.Add(op);
        }
        Changed(op, "в очередь");
        SendIfOnline();
    }

    /// <summary>
    /// Replaces the order's queued snapshot when it is the order's last queued operation and not
    /// being sent: a newer full snapshot makes it useless. False when there is none to replace.
    /// </summary>
    public bool TryReplaceUpsert(OutboxOperation op)
    {
        lock (_gate)
        {
            var last = _pending.FindLastIndex(p => p.OrderClientRequestId == op.OrderClientRequestId);
            if (last < 0 || _pending[last] is not { Kind: OutboxKind.UpsertOrder, InFlight: false }) return false;
            _pending[last] = op;
        }
        Changed(op, "снимок заменён");
        return true;
    }

    /// <summary>Убирает ждущие операции заказа, кроме уже отправляемой.</summary>
    public void DropPendingForOrder(string localId)
    {
        int removed;
        lock (_gate) removed = _pending.RemoveAll(op => op.OrderClientRequestId == localId && !op.InFlight);
        if (removed > 0) Changed(null, $"снято операций заказа: {removed}");
    }

    public void DropRejectedSnapshots(string localId, string? serverOrderId)
    {
        int removed;
        lock (_gate)
            removed = _rejected.RemoveAll(op => op.Kind == OutboxKind.UpsertOrder
                && (op.OrderClientRequestId == localId || serverOrderId is not null && op.OrderServerId == serverOrderId));
        if (removed > 0) Changed(null, null);
    }

    /// <summary>
    /// Отправляет очередь по порядку, пока она не кончится или не пропадёт связь. Если отправка
    /// уже идёт, следом за ней пройдёт ещё одна (одна на всех, кто попросил), — идущая могла уже
    /// миновать новые операции или остановиться на сбое.
    /// </summary>
    public Task FlushAsync()
    {
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            if (_flush.IsCompleted) _flush = Task.Run(SendAllAsync);
            else if (!_flushAgain)
            {
                _flushAgain = true;
                _flush = SendAfterAsync(_flush);
            }
            return _flush;
        }
    }

    private async Task SendAfterAsync(Task running)
    {
        await running;
        lock (_gate) _flushAgain = false;
        await SendAllAsync();
    }

    private async Task SendAllAsync()
    {
        var applied = 0;
        while (!_disposed && Next() is { } op)
        {
            try
            {
                var result = await SendAsync(op);
                lock (_gate)
                {
                    _pending.Remove(op);
                    if (result.Order is { } order && op.OrderClientRequestId is { } localId)
                        foreach (var later in _pending.Where(p => p.OrderClientRequestId == localId))
                            later.OrderServerId ??= order.Id;
                }
                op.InFlight = false;
                applied++;
                Changed(op, "доставлено");
                UiThread.Post(() => Applied?.Invoke(op, result));
            }
            catch (Exception ex) when (IsOutage(ex))
            {
                op.InFlight = false;
                op.LastError = ex.Message;
                Changed(op, "ждёт связи: " + ex.Message);
                break;
            }
            catch (ApiException ex)
            {
                op.InFlight = false;
                op.LastError = ex.Message;
                lock (_gate)
                {
                    _pending.Remove(op);
                    _rejected.Add(op);
                }
                Changed(op, "отвергнуто: " + ex.Message);
                var warning = $"{op.Title}: сервер не принял — {ex.Message}";
                UiThread.Post(() =>
                {
                    Rejected?.Invoke(op);
                    Warning?.Invoke(warning);
                });
            }
            catch (Exception ex)
            {
                // An unexpected failure keeps the operation queued and stops, like an outage.
                op.InFlight = false;
                op.LastError = ex.Message;
                AppLog.Error("outbox", $"{op.KindTitle} {op.Id}: {ex}");
                break;
            }
        }
        UiThread.Post(() => FlushCompleted?.Invoke(applied));
    }

    /// <summary>Дожидается записи очереди на диск.</summary>
    public Task FlushToDiskAsync()
    {
        lock (_gate) return _diskWrite;
    }

    /// <summary>Перед выходом: пробует отправить очередь, но не дольше <paramref name="timeout"/>.</summary>
    public async Task DrainAsync(TimeSpan timeout)
    {
        await Task.WhenAny(FlushAsync(), Task.Delay(timeout));
        await FlushToDiskAsync();
    }

    public void Dispose()
    {
        _disposed = true;
        _net.BecameOnline -= OnBecameOnline;
    }

    private OutboxOperation? Next()
    {
        lock (_gate)
        {
            var op = _pending.FirstOrDefault();
            if (op is not null) op.InFlight = true;
            return op;
        }
    }

    private async Task<OutboxResult> SendAsync(OutboxOperation op)
    {
        switch (op.Kind)
        {
            case OutboxKind.UpsertOrder:
                return new(await _tables.UpsertOrderAsync(Required(op.TableId), Required(op.Upsert), default, op.Id));
            case OutboxKind.PayOrder:
                return new(await PushPaymentAsync(op));
            case OutboxKind.CancelOrder:
                await _orders.CancelAsync(ServerId(op), op.Changes ?? [], default, op.Id);
                return new(null);
            case OutboxKind.MoveOrder:
                return new(await _orders.MoveAsync(ServerId(op), Required(op.TargetTableId), default, op.Id));
            case OutboxKind.MoveTable:
                await _tables.UpdateAsync(Required(op.TableId), op.MoveX, op.MoveY);
                return new(null);
            default:
                throw new ApiException(ApiFailure.Rejected, "неизвестная операция " + op.Kind);
        }
    }

    /// <summary>
    /// An offline payment goes out as a sync operation carrying the time it was taken, so it
    /// lands in the shift it belongs to. The server answers per operation.
    /// </summary>
    private async Task<OrderDto?> PushPaymentAsync(OutboxOperation op)
    {
        var body = JsonSerializer.SerializeToNode(Required(op.Pay), AppJsonContext.Default.PayOrderRequestDto)!.AsObject();
        body["order_id"] = op.OrderServerId;
        body["order_client_request_id"] = op.OrderClientRequestId;
        var response = await _sync.PushAsync(new SyncRequestDto
        {
            Operations = [new SyncRequestDto.SyncOperation { Id = op.Id, Kind = "pay", CreatedAt = op.CreatedAt, Body = body }],
        }, op.Id);
        var result = response.Results.FirstOrDefault(r => r.Id == op.Id);
        if (result?.Error is { } error)
            throw new ApiException(ApiFailure.Rejected, error.Message ?? error.Detail ?? "Сервер не принял оплату", code: error.Code);
        return result?.Order;
    }

    /// <summary>An order never saved on the server cannot be cancelled or moved there.</summary>
    private static string ServerId(OutboxOperation op)
        => op.OrderServerId is { Length: > 0 } id ? id
            : throw new ApiException(ApiFailure.Rejected, "Заказ не сохранён на сервере");

    private static T Required<T>(T? value) where T : class
        => value ?? throw new ApiException(ApiFailure.Rejected, "в операции нет данных для отправки");

    private static bool IsOutage(Exception ex)
        => ex is ApiException { IsOutage: true } or ApiException { IsUnauthorized: true }
            or TimeoutException or HttpRequestException;

    /// <summary>Logs the change and writes the whole queue in the background, one write after another.</summary>
    private void Changed(OutboxOperation? op, string? what)
    {
        if (what is not null) AppLog.Info("outbox", op is null ? what : $"{op.KindTitle} «{op.Title}» {op.Id}: {what}");
        string text;
        lock (_gate)
        {
            text = JsonSerializer.Serialize(new OutboxFile { Pending = _pending.ToList(), Rejected = _rejected.ToList() },
                AppJsonContext.Default.OutboxFile);
            _diskWrite = _diskWrite.ContinueWith(_ => Write(text), TaskScheduler.Default);
        }
        UiThread.Post(() => QueueChanged?.Invoke());
    }

    private void SendIfOnline()
    {
        if (_net.IsOnlineNow) _ = FlushAsync();
    }

    private void Write(string text)
    {
        try { SafeFile.WriteAllText(_path, text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("outbox", "очередь не записана: " + ex.Message);
        }
    }

    private void OnBecameOnline() => _ = FlushAsync();

    /// <summary>Файл очереди.</summary>
    public sealed class OutboxFile
    {
        public List<OutboxOperation>? Pending { get; init; }
        public List<OutboxOperation>? Rejected { get; init; }
    }
}
