using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Features.Hall;

namespace EldeVex.Core.Services;

/// <summary>
/// Состав заказа по столам — общий для кассы и зала.
///
/// Стор держит черновик каждого стола (в памяти и в локальном кэше), считает его
/// сумму и добирает сохранённый заказ стола, когда стол открывают впервые.
/// </summary>
public sealed partial class TableOrderStore
{
    /// <summary>Сколько ждать сервер при чтении заказа стола.</summary>
    static readonly TimeSpan OpenDeadline = TimeSpan.FromSeconds(3);

    /// <summary>Сколько ждать сервер при записи заказа: отправка черновика, отмена —
    /// дальше в очередь по ошибке сети.</summary>
    static readonly TimeSpan SyncDeadline = TimeSpan.FromSeconds(6);

    /// <summary>Предел для денежной операции и переноса: дальше — повтор, а не зависший кассир.</summary>
    static readonly TimeSpan CheckoutDeadline = TimeSpan.FromSeconds(9);

    const string CacheKey = "table-drafts";
    const string OrderCompletedCode = "ORDER_COMPLETED";
    const string PaidOrderRefusal = "Заказ уже оплачен — отмена не применена. Возврат оформляется в админке, в разделе «Заказы».";
    const string OrderChangedCode = "ORDER_CHANGED";

    readonly Dictionary<string, Draft> _drafts = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _orderNumbers = new(StringComparer.Ordinal);
    readonly TablesApi _tables;
    readonly OrdersApi _orders;
    readonly ItemChangeLog _changeLog;
    readonly LocalCache? _cache;
    readonly Outbox? _outbox;
    readonly Connectivity? _net;
    readonly PrintService? _print;

    /// <summary>Столы, освобождённые локально, пока их отмена/перенос ждут выхода в сеть.
    /// Пока ключ здесь — заказ стола с сервера заранее не дочитывается. Очистка: операция
    /// дошла до сервера.</summary>
    readonly HashSet<string> _freed = new(StringComparer.Ordinal);
    readonly HashSet<string> _confirmedFree = new(StringComparer.Ordinal);
    readonly Dictionary<string, decimal> _prefetched = new(StringComparer.Ordinal);
    CancellationTokenSource? _prefetch;

    public TableOrderStore(TablesApi tables, OrdersApi orders, ItemChangeLog changeLog,
        LocalCache? cache = null, Outbox? outbox = null, Connectivity? net = null,
        PrintService? print = null)
    {
        _tables = tables;
        _orders = orders;
        _changeLog = changeLog;
        _cache = cache;
        _outbox = outbox;
        _net = net;
        _print = print;
        Restore();
        if (_outbox is not null)
        {
            _outbox.Applied += OnOutboxApplied;
            _outbox.Rejected += OnOutboxRejected;
        }
    }

    /// <summary>Состав стола изменился — обновить счётчик на плитке и панель.</summary>
    public event EventHandler<string>? OrderChanged;

    /// <summary>Оплата стола поставлена в очередь выгрузки: сервер её не принял (нет
    /// связи или ответ не пришёл), заказ уйдёт при восстановлении.</summary>
    public event EventHandler<PaymentResult>? PaymentQueued;

    /// <summary>Предупреждение для кассира: отправленное без связи попало на заказ,
    /// закрытый на другом устройстве.</summary>
    public event Action<string>? Warning;

    /// <summary>
    /// The key is the server id when there is one and otherwise the local id, so a table is keyed
    /// differently before and after it is saved on the server.
    /// </summary>
    public static string KeyOf(TableViewModel table) =>
        string.IsNullOrEmpty(table.ServerId) ? table.Id.ToString("N") : table.ServerId;

    public IReadOnlyList<OrderLine> Lines(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.Snapshot() : [];

    public decimal Total(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.Total : 0m;

    public int UnitCount(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.UnitCount : 0;

    public bool IsEmpty(TableViewModel table) =>
        !_drafts.TryGetValue(KeyOf(table), out var d) || d.Lines.Count == 0;

    public bool IsDirty(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.IsDirty;

    public bool HasPendingEdit(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.HasPendingEdit;

    /// <summary>Пакет уже в полёте, когда добавили ещё; следующий пакет уходит после
    /// ответа сервера — иначе версии заказа обгоняли бы друг друга.</summary>
    public bool IsSyncing(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.IsSyncing;

    /// <summary>Есть чем печатать пречек — кнопка «Пречек» видна.</summary>
    public bool CanPrintPrecheck => _print?.CanPrintPrecheck() ?? false;

    /// <summary>Пробить пречек по составу стола. Пустой черновик не печатается.</summary>
    public Task<PrintOutcome> PrintManualCheckAsync(TableViewModel table)
    {
        if (_print is null) return Task.FromResult(PrintOutcome.Failed("Печать недоступна"));
        if (!_drafts.TryGetValue(KeyOf(table), out var d) || d.Lines.Count == 0)
            return Task.FromResult(PrintOutcome.Failed("В заказе нет позиций"));
        return _print.PrintManualCheckAsync(d.ToReceiptOrder(table));
    }

    /// <summary>Состав стола стоит в очереди выгрузки.</summary>
    public bool IsQueued(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.IsQueued;

    /// <summary>Причина отказа сохранить состав стола — показывается на его плитке.</summary>
    public string? SyncError(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.SyncError : null;

    /// <summary>id заказа стола на сервере.</summary>
    public string? ServerOrderId(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.ServerOrderId : null;

    /// <summary>Номер заказа для печати. Только из локальной памяти присланных заказов:
    /// ничего не спрашивает у сервера, поэтому готов сразу — в т.ч. когда связь только
    /// что пропала.</summary>
    public int? ServerOrderNumber(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.ServerOrderId is { Length: > 0 } id &&
        _orderNumbers.TryGetValue(id, out var n) ? n : null;

    /// <summary>Запоминает номер заказа, пришедшего с сервера. Больше 4000 записей —
    /// память очищается целиком.</summary>
    void NoteOrderNumber(OrderDto? order)
    {
        // Orders without an id or with a non-positive number are not remembered.
        if (order is null || string.IsNullOrEmpty(order.Id) || order.Number <= 0) return;
        if (_orderNumbers.Count > 4000) _orderNumbers.Clear();
        _orderNumbers[order.Id] = order.Number;
    }

    /// <summary>Сколько порций блюда на столе — по всем его строкам.</summary>
    public int QuantityOfDish(TableViewModel table, string dishId)
    {
        if (!_drafts.TryGetValue(KeyOf(table), out var d)) return 0;
        var qty = 0;
        foreach (var line in d.Lines.Values)
            if (line.DishId == dishId) qty += line.Quantity;
        // Lines of the same dish with different modifiers or notes are all counted.
        return qty;
    }

    public string Comment(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.Comment : string.Empty;

    public string ClientPhone(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.ClientPhone : string.Empty;

    public string DeliveryAddress(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? d.DeliveryAddress : string.Empty;

    /// <summary>
    /// Состав заказа стола для кассы. Берёт сохранённый заказ только когда на столе
    /// нет набранного здесь и не отправленного — иначе касса затёрла бы своё.
    /// Возвращает причину, по которой заказ стола не прочитан.
    /// </summary>
    public async Task<string?> OpenAsync(TableViewModel table, CancellationToken ct = default) =>
        (await ReadOrderAsync(table, ct)).Error;

    /// <summary>
    /// Подтягивает заказы занятых столов заранее: зал показывает суммы, когда стол
    /// откроют. Новый проход зала отменяет прежний.
    /// </summary>
    public async Task PrefetchAsync(IReadOnlyList<TableViewModel> tables)
    {
        _prefetch?.Cancel();
        var run = _prefetch = new CancellationTokenSource();
        try
        {
            foreach (var table in tables)
            {
                // Stops at the first table that could not be read, since the rest would most
                // likely fail the same way.
                if (run.IsCancellationRequested || (_net is { IsOnlineNow: false }))
                    break;
                // A free table forgets its prefetched total, so it is read again once it is
                // occupied.
                if (!table.IsOccupied) { _prefetched.Remove(KeyOf(table)); continue; }
                if (!NeedsPrefetch(table)) continue;
                // The hall total is taken before the read, so the next pass reads the table again
                // only if that total changes.
                var seen = table.Total;
                if (!(await ReadOrderAsync(table, run.Token, background: true)).Done) break;
                _prefetched[KeyOf(table)] = seen;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("orders", "дочитывание заказов столов прервано: " + ex.Message);
        }
        finally
        {
            // A newer pass may have replaced this source already; only this pass's own source is
            // cleared.
            if (ReferenceEquals(_prefetch, run)) _prefetch = null;
            run.Dispose();
        }
    }

    bool NeedsPrefetch(TableViewModel table)
    {
        if (table.ServerId is not { Length: > 0 } || !table.IsOccupied) return false;
        var key = KeyOf(table);
        // Tables freed locally, tables with queued work, and drafts that are unsent, under edit,
        // or already match the hall total are not read in the background.
        if (_freed.Contains(key) || _outbox?.HasPendingFor(key) == true) return false;
        if (_drafts.TryGetValue(key, out var d)
            && (d.IsDirty || d.IsQueued || d.Base is not null || d.CommittedTotal == table.Total))
            return false;
        return !_prefetched.TryGetValue(key, out var seen) || seen != table.Total;
    }

    async Task<(bool Done, string? Error)> ReadOrderAsync(TableViewModel table, CancellationToken ct,
        bool background = false)
    {
        string? serverId = table.ServerId;
        if (string.IsNullOrEmpty(serverId)) return (false, null);
        var key = KeyOf(table);
        // Any read clears the free mark; only a read that finds no order sets it again.
        _confirmedFree.Remove(key);

        // Набранное и не отправленное, или уже в очереди — сервер его не затирает.
        if (_drafts.TryGetValue(key, out var before)
            && (before.IsQueued || before.IsDirty && before.Base is not { IsDirty: false }))
            return (true, null);
        if (_outbox?.HasPendingFor(key) == true)
            return (true, null);

        if (_net is { IsOnlineNow: false })
            return (false, UnreadNotice(table, key, "Нет связи с сервером"));

        int? seenVersion = before?.Version;
        int? seenPushes = before?.Pushes;

        OrderDto? order;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(OpenDeadline);
        try
        {
            order = await _tables.CurrentOrderAsync(serverId, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, UnreadNotice(table, key, "Сервер не ответил вовремя"));
        }
        catch (OperationCanceledException)
        {
            return (false, null);
        }
        catch (Exception ex)
        {
            // A read error is shown only when the cashier has no local draft of this table to fall
            // back on.
            return (false, _drafts.ContainsKey(key) ? null : ex.Message);
        }
        if (order is not null)
        {
            // Waiter items and the order number are noted even if the read is discarded below.
            _print?.NoteWaiterItems(order);
            NoteOrderNumber(order);
        }

        // Пока читали, стол могли поправить или отправить — тогда прочитанное устарело.
        var current = _drafts.GetValueOrDefault(key);
        // The read result counts only if nobody touched the table while it was in flight. With no
        // draft before the read, a draft created meanwhile is acceptable only if it was never
        // pushed. With a draft before, it must be the very same object with the same Pushes.
        bool untouched = before is null
            ? current is null || current.Pushes == 0
            : ReferenceEquals(current, before) && current.Pushes == seenPushes;
        if (!untouched)
            return (true, null);
        // Background reads are stricter: any edit (a Version change) voids them. They also ignore
        // an order none of whose items carry a dish id, because LinesOf would load it as an empty
        // table.
        if (background)
        {
            var now = _drafts.GetValueOrDefault(key);
            if (!ReferenceEquals(now, before) || now?.Version != seenVersion
                || order is not null && !order.Items.Any(static i => i.DishId is { Length: > 0 }))
                return (true, null);
        }
        if (_drafts.TryGetValue(key, out var d))
        {
            // A clean Base and no send in flight means only an open edit exists, so it can be
            // rebased onto the fresh server lines. On split the typing moves to a new draft with a
            // new LocalId, so the old id's change log is dropped.
            if (d.Base is { IsDirty: false } && !d.IsSyncing)
            {
                // Не затирает набранное: оно ложится поверх прочитанного.
                var (updated, split) = d.ApplyLoaded(order);
                if (split) _changeLog.Drop(d.LocalId);
                _drafts[key] = updated;
                _freed.Remove(key);
                Sync(table, updated);
                Persist();
                OrderChanged?.Invoke(this, key);
                return (true, null);
            }
            if (d.IsDirty || d.IsQueued)
                return (true, null);
        }

        // No current order means the table is free on the server. The key is remembered as
        // confirmed free so the next EnsureDraft starts Loaded without another read.
        if (order is null)
        {
            _drafts.Remove(key);
            _confirmedFree.Add(key);
        }
        else
            _drafts[key] = Draft.FromServer(order, _drafts.GetValueOrDefault(key));
        _freed.Remove(key);
        Sync(table, _drafts.GetValueOrDefault(key));
        Persist();
        OrderChanged?.Invoke(this, key);
        return (true, null);
    }

    string? UnreadNotice(TableViewModel table, string key, string reason) =>
        _drafts.ContainsKey(key) || !table.IsOccupied
            ? null
            : reason + ". Стол занят, но его заказа на кассе нет";

    /// <summary>Добавляет позицию. Если в строке уже есть такой вариант (блюдо+модификаторы),
    /// увеличивает количество, иначе создаёт новую строку.</summary>
    public void AddDish(TableViewModel table, Dish dish, IReadOnlyList<Modifier>? modifiers = null)
    {
        var chosen = modifiers ?? [];
        var draft = EnsureDraft(table);
        var key = LineKeyOf(dish.Id, chosen);
        BeginEdit(draft);
        if (draft.Lines.TryGetValue(key, out var existing))
            draft.Lines[key] = existing with { Quantity = existing.Quantity + 1 };
        else
        {
            // The unit price is fixed when the line is created; later adds raise only the
            // quantity. Example: dish 300 plus modifiers 50 and 20 gives 370.
            var unitPrice = dish.Price + chosen.Sum(m => m.Price);
            draft.Lines[key] = new OrderLine(key, dish.Id, dish.Name, unitPrice, 1, chosen, dish.SectionName);
            draft.Order.Add(key);
        }
        AfterEdit(table, draft);
    }

    public void Increment(TableViewModel table, string lineKey)
    {
        if (!_drafts.TryGetValue(KeyOf(table), out var draft)
            || !draft.Lines.TryGetValue(lineKey, out var line)) return;
        BeginEdit(draft);
        draft.Lines[lineKey] = line with { Quantity = line.Quantity + 1 };   // без записи в журнал — рост не трогает выбор
        AfterEdit(table, draft);
    }

    public void Decrement(TableViewModel table, string lineKey)
    {
        if (!_drafts.TryGetValue(KeyOf(table), out var draft)
            || !draft.Lines.TryGetValue(lineKey, out var line)) return;
        // Going below one removes the line, so the change log records a drop to zero.
        if (line.Quantity <= 1) { Remove(table, lineKey); return; }
        BeginEdit(draft);
        _changeLog.Record(draft.LocalId, line.DishId, line.Name, line.Quantity, line.Quantity - 1, line.UnitPrice, line.ServerItemIds);
        draft.Lines[lineKey] = line with { Quantity = line.Quantity - 1 };
        AfterEdit(table, draft);
    }

    public void Remove(TableViewModel table, string lineKey)
    {
        if (!_drafts.TryGetValue(KeyOf(table), out var draft)
            || !draft.Lines.TryGetValue(lineKey, out var line)) return;
        BeginEdit(draft);
        _changeLog.Record(draft.LocalId, line.DishId, line.Name, line.Quantity, 0, line.UnitPrice, line.ServerItemIds);
        draft.Lines.Remove(lineKey);
        draft.Order.Remove(lineKey);
        AfterEdit(table, draft);
    }

    /// <summary>Комментарий, телефон и адрес доставки — реквизиты заказа, не позиции.</summary>
    public void UpdateDetails(TableViewModel table, string comment, string clientPhone, string deliveryAddress)
    {
        var draft = EnsureDraft(table);
        // Values are trimmed first; unchanged details open no edit and do not mark the draft
        // dirty.
        var (c, p, a) = (comment.Trim(), clientPhone.Trim(), deliveryAddress.Trim());
        if (draft.Comment == c && draft.ClientPhone == p && draft.DeliveryAddress == a) return;
        BeginEdit(draft);
        draft.Comment = c;
        draft.ClientPhone = p;
        draft.DeliveryAddress = a;
        AfterEdit(table, draft);
    }

    /// <summary>
    /// Набранное принято: впредь оно — сохранённый состав стола.
    /// Отмена правки к этому моменту уже невозможна.
    /// </summary>
    public void CommitDraft(TableViewModel table)
    {
        var key = KeyOf(table);
        if (!_drafts.TryGetValue(key, out var draft) || draft.Base is null) return;
        draft.Base = null;            // состав уже сохранён: обратный путь по изменениям больше не нужен
        // Commits lets MarkSent tell that a commit happened while a batch was in flight.
        draft.Commits++;
        Sync(table, draft);
        Persist();
        OrderChanged?.Invoke(this, key);
    }

    /// <summary>
    /// Кнопка «Назад» меню: вернуть состав заказа к тому, каким его сохранили.
    /// Возвращает, была ли несохранённая правка — тогда о ней пишется в журнал.
    /// </summary>
    public bool DiscardDraft(TableViewModel table)
    {
        var key = KeyOf(table);
        if (!_drafts.TryGetValue(key, out var draft) || draft.Base is not { } before) return false;
        bool hadPendingEdit = draft.HasPendingEdit;
        // The change log gets the ids that were pending when the edit began.
        _changeLog.Revert(draft.LocalId, before.ChangeIds);
        draft.RestoreBase();
        // With nothing left to keep, the draft is removed entirely. A table that was read and
        // found empty is remembered as free.
        if (draft.Lines.Count == 0 && !draft.IsDirty && !draft.IsQueued && draft.ServerOrderId is null)
        {
            _drafts.Remove(key);
            if (before.Loaded) _confirmedFree.Add(key);   // открыли пустой стол — он свободен и без сервера
            Sync(table, null);
        }
        else Sync(table, draft);
        Persist();
        OrderChanged?.Invoke(this, key);
        if (hadPendingEdit)
            AppLog.Info("orders", $"{table.TableTitle}: «Назад» — набранное не добавлено к столу");
        return hadPendingEdit;
    }

    /// <summary>
    /// Сохраняет состав стола на сервере: набранные позиции уходят одним батчем.
    /// Без связи пакет встаёт в очередь выгрузки.
    /// </summary>
    public async Task<TableFlushResult> FlushAsync(TableViewModel table, CancellationToken ct = default, bool leaving = false)
    {
        var key = KeyOf(table);
        if (!_drafts.TryGetValue(key, out var draft)) return TableFlushResult.NoOp;

        // The gate serialises flush and cancel for one draft, so only one batch per table is in
        // flight.
        await draft.Gate.WaitAsync(ct);
        try
        {
            // Leftover lines from an order closed elsewhere are never flushed on leaving the
            // table; the cashier has to add them explicitly.
            if (!draft.IsDirty || leaving && draft.Leftover) return TableFlushResult.NoOp;
            // Flushing an empty draft cancels the order instead of sending an empty batch.
            if (draft.Lines.Count == 0) return await CancelInternalAsync(table, key, draft, ct);
            var tableServerId = table.ServerId;
            if (tableServerId is not { Length: > 0 })
                return new TableFlushResult(false, null, "Стол ещё не сохранён на сервере");

            draft.IsSyncing = true;
            OrderChanged?.Invoke(this, key);
            try
            {
                // Even while online, a table with queued work or an already queued draft goes to
                // the queue so operations for the table stay in order.
                bool online = !ShouldQueue(key, draft);
                // A draft never read and without a server order is first attached to the order
                // already on the table. A Requeue draft skips this and goes straight to the queue.
                if (online && draft is { Loaded: false, ServerOrderId: null })
                    // Стол не читали: набранное сначала прикладывается к заказу, что уже лежит на столе.
                    online = !draft.Requeue && await AttachUnreadAsync(table, tableServerId, draft, ct);
                var changes = _changeLog.Pending(draft.LocalId);
                var request = draft.ToRequest(changes, table.Zone);
                // Capture is taken before the await; MarkSent compares it with the draft after the
                // response to see what was typed meanwhile.
                var sent = draft.Capture();
                // The operation is built before the online attempt because its Id is also the
                // idempotency key. A retry from the queue carries the same key as the attempt that
                // failed.
                var op = new OutboxOperation
                {
                    Kind = OutboxKind.UpsertOrder,
                    Title = $"{table.TableTitle} · {draft.UnitCount} {Plural.Pick(draft.UnitCount, "позиция", "позиции", "позиций")} на {Money.Rub(draft.Total)}",
                    Amount = draft.Total,
                    TableId = tableServerId,
                    TableKey = key,
                    OrderClientRequestId = draft.LocalId,
                    OrderServerId = draft.ServerOrderId,
                    Upsert = request,
                };
                if (online)
                {
                    try
                    {
                        var order = await UpsertOnlineAsync(tableServerId, request, op.Id, ct);
                        if (IsClosed(order))
                        {
                            var message = OrderClosedElsewhere(key, draft, order);
                            Sync(table, _drafts.GetValueOrDefault(key));
                            return new TableFlushResult(false, null, message);
                        }
                        draft.ServerOrderId = order.Id;
                        NoteOrderNumber(order);
                        draft.MarkSent(sent);
                        draft.SyncError = null;
                        draft.Leftover = false;
                        ForgetRejectedSnapshots(draft);
                        _changeLog.Confirm(draft.LocalId, changes);
                        draft.AdoptServerItems(order);
                        Sync(table, draft);
                        Persist();
                        _print?.AfterOrderUpsert(order, draft.LocalId);
                        return new TableFlushResult(true, null, null);
                    }
                    catch (Exception ex) when (CanQueue(ex))
                    {
                        // Сбой связи — пакет уходит в очередь.
                    }
                }
                // A newer full snapshot replaces the queued upsert for this order instead of
                // stacking a second one.
                if (!_outbox!.TryReplaceUpsert(op))
                    _outbox.Enqueue(op);
                draft.MarkSent(sent);
                draft.IsQueued = true;
                draft.SyncError = null;
                draft.Leftover = false;
                ForgetRejectedSnapshots(draft);
                _changeLog.Confirm(draft.LocalId, changes);
                Sync(table, draft);
                Persist();
                _print?.OfflineOrderAdded(draft.ToCommittedReceiptOrder(table));
                return new TableFlushResult(true, null, null, true);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation leaves the draft dirty and reports nothing. Deadlines
                // surface as TimeoutException and are queued above instead.
                return TableFlushResult.NoOp;
            }
            catch (Exception ex)
            {
                // Any other failure keeps the draft dirty and shows the reason on the tile.
                draft.SyncError = ex.Message;
                return new TableFlushResult(false, null, "Заказ не сохранён на сервере: " + ex.Message);
            }
            finally
            {
                draft.IsSyncing = false;
                OrderChanged?.Invoke(this, key);
            }
        }
        finally
        {
            draft.Gate.Release();
        }
    }

    /// <summary>
    /// Ключ записи оплаты стола: от id заказа на сервере, а пока его нет — от локального
    /// id черновика. Нет черновика — нет ключа.
    /// </summary>
    public string? PayClientRequestId(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d)
            ? d.ServerOrderId is { Length: > 0 } id ? "pay-" + id : "pay-" + d.LocalId
            : null;

    /// <summary>Отмена заказа стола.</summary>
    public async Task<TableFlushResult> CancelAsync(TableViewModel table, CancellationToken ct = default)
    {
        var key = KeyOf(table);
        if (!_drafts.TryGetValue(key, out var draft)) return TableFlushResult.NoOp;
        await draft.Gate.WaitAsync(ct);
        try
        {
            return await CancelInternalAsync(table, key, draft, ct);
        }
        finally
        {
            draft.Gate.Release();
        }
    }

    /// <summary>
    /// Перенос заказа на другой стол. Сначала сохраняется набранное, потом заказ
    /// переносится на сервере; без связи перенос встаёт в очередь, а стол меняется сразу.
    /// </summary>
    public async Task<TableFlushResult> MoveAsync(TableViewModel from, TableViewModel to, CancellationToken ct = default)
    {
        var fromKey = KeyOf(from);
        var toKey = KeyOf(to);
        if (string.Equals(fromKey, toKey, StringComparison.Ordinal)) return TableFlushResult.NoOp;
        if (!_drafts.TryGetValue(fromKey, out var draft) || draft.Lines.Count == 0)
            return new TableFlushResult(false, null, "На столе нет заказа");
        if (to.IsOccupied || _drafts.TryGetValue(toKey, out var target) && target.CommittedCount > 0)
            return new TableFlushResult(false, null, to.TableTitle + " уже занят");
        var targetServerId = to.ServerId;
        if (targetServerId is not { Length: > 0 })
            return new TableFlushResult(false, null, "Стол назначения ещё не сохранён на сервере");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both the flush and the move.
        cts.CancelAfter(CheckoutDeadline);
        try
        {
            var flushError = (await FlushAsync(from, cts.Token)).Error;
            if (flushError is not null)
                return new TableFlushResult(false, null, flushError);
            // The flush may have replaced or removed the draft (for example, an order closed
            // elsewhere), so it is looked up again.
            if (!_drafts.TryGetValue(fromKey, out draft) || draft.Lines.Count == 0)
                return new TableFlushResult(false, null, "На столе нет заказа");
            // Any open edit is committed, so the moved order carries exactly what was just
            // flushed.
            draft.Base = null;
            draft.Commits++;
            var orderId = draft.ServerOrderId;
            var op = new OutboxOperation
            {
                Kind = OutboxKind.MoveOrder,
                Title = $"{from.TableTitle} → {to.TableTitle} · {Money.Rub(draft.Total)}",
                Amount = draft.Total,
                TableId = from.ServerId,
                TableKey = fromKey,
                TargetTableId = targetServerId,
                TargetTableKey = toKey,
                OrderClientRequestId = draft.LocalId,
                OrderServerId = orderId,
            };
            // A move goes online only when the order already exists on the server and nothing for
            // the table is queued. An order known only to the queue is moved through the queue
            // after it.
            if (orderId is { Length: > 0 } && !ShouldQueue(fromKey, draft))
            {
                try
                {
                    var moved = await _orders.MoveAsync(orderId, targetServerId, cts.Token, op.Id);
                    Relocate(fromKey, toKey, draft);
                    draft.ServerOrderId = moved.Id;
                    NoteOrderNumber(moved);
                    draft.SyncError = null;
                    _print?.NoteWaiterItems(moved);
                    draft.AdoptServerItems(moved);
                    Sync(from, null);
                    Sync(to, draft);
                    Persist();
                    OrderChanged?.Invoke(this, fromKey);
                    OrderChanged?.Invoke(this, toKey);
                    return new TableFlushResult(true, null, null);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && _outbox is not null)
                {
                    _net?.ReportFailure("сервер не ответил вовремя");
                }
                catch (Exception ex) when (CanQueue(ex))
                {
                    // Сбой связи — перенос уходит в очередь.
                }
            }
            else if (_outbox is null)
                return new TableFlushResult(false, null, "Заказ не сохранён на сервере");

            Relocate(fromKey, toKey, draft);
            draft.IsQueued = true;
            draft.SyncError = null;
            _outbox!.Enqueue(op);
            // While the move waits in the queue, the server still shows the order on the source
            // table. The free mark keeps prefetch from reading it back.
            if (orderId is not null)
                _freed.Add(fromKey);
            Sync(from, null);
            Sync(to, draft);
            Persist();
            OrderChanged?.Invoke(this, fromKey);
            OrderChanged?.Invoke(this, toKey);
            return new TableFlushResult(true, null, null, true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return TableFlushResult.NoOp;
        }
        catch (OperationCanceledException)
        {
            return new TableFlushResult(false, null, "Сервер не ответил вовремя. Повторите перенос.");
        }
        catch (Exception ex)
        {
            return new TableFlushResult(false, null, "Заказ не перенесён: " + ex.Message);
        }
    }

    public void Reset(TableViewModel table)
    {
        var key = KeyOf(table);
        if (!_drafts.Remove(key)) return;
        Sync(table, null);
        Persist();
        OrderChanged?.Invoke(this, key);
    }

    /// <summary>
    /// Накладывает локальные черновики на столы, пришедшие с сервера. Пустые и уже
    /// отправленные черновики убираются; при <paramref name="serverAuthoritative"/>
    /// свободный на сервере стол снимает и сохранённый состав.
    /// </summary>
    public void ApplyLocalCarts(IEnumerable<TableViewModel> tables, bool serverAuthoritative = false)
    {
        if (_drafts.Count == 0 && _freed.Count == 0) return;
        var changed = false;
        foreach (var table in tables)
        {
            var key = KeyOf(table);
            if (!_drafts.TryGetValue(key, out var draft))
            {
                if (!_freed.Contains(key)) continue;
                // The free mark is dropped when nothing is queued for the table, or when the
                // server authoritatively shows it free. Otherwise the tile is kept free until the
                // queued work lands.
                if (_outbox is null || !_outbox.HasPendingFor(key) || serverAuthoritative && !table.IsOccupied)
                {
                    _freed.Remove(key);
                    changed = true;
                }
                else Sync(table, null);
                continue;
            }
            // A draft with nothing committed is dropped unless it is unsent.
            var unsent = draft.IsDirty || draft.IsQueued;
            if (draft.CommittedCount == 0)
            {
                if (!unsent)
                {
                    _drafts.Remove(key);
                    changed = true;
                }
            }
            else if (unsent || !serverAuthoritative)
                Sync(table, draft);
            else if (!table.IsOccupied)
            {
                _drafts.Remove(key);
                changed = true;
            }
        }
        if (changed) Persist();
    }

    public static string LineKeyOf(string dishId, IReadOnlyList<Modifier> modifiers, string? comment = null)
    {
        // Key format: dish id, "__", sorted modifier ids joined by "|", then "##" and the note.
        // Example: dish d1, modifiers b and a, note "no salt" gives "d1__a|b##no salt"; with no
        // modifiers and no note it is "d1__".
        var note = comment is { Length: > 0 } ? "##" + comment : string.Empty;
        if (modifiers.Count == 0) return dishId + "__" + note;
        // Ordinal sorting makes the key independent of the order modifiers were picked in. A
        // modifier without an id is keyed by its name.
        var ids = modifiers
            .Select(static m => m.Id.Length == 0 ? m.Name : m.Id)
            .OrderBy(static id => id, StringComparer.Ordinal);
        return dishId + "__" + string.Join("|", ids) + note;
    }

    static string? NoteOf(string? comment) =>
        comment?.Trim() is { Length: > 0 } note ? note : null;

    internal static decimal LocalTotal(decimal subtotal, int? discountPercent) =>
        subtotal - MenuDiscounts.CashierDiscount(subtotal, discountPercent.GetValueOrDefault());

    /// <summary>Заказ всё ещё лежит на столе на сервере. Проверить не удалось — считается, что да.</summary>
    async Task<bool> StillOnTableAsync(TableViewModel table, string orderId, CancellationToken ct)
    {
        if (table.ServerId is not { Length: > 0 } tableServerId) return true;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(OpenDeadline);
            var current = await _tables.CurrentOrderAsync(tableServerId, cts.Token);
            return current is not null && string.Equals(current.Id, orderId, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            return true;
        }
    }

    /// <summary>Есть ли у кассира право отменять заказы.</summary>
    public Func<bool>? CanCancelOrders { get; set; }

    /// <summary>Причина, по которой заказ стола отменить нельзя, или null.</summary>
    public string? CancelRefusal(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) ? CancelRefusal(d, KeyOf(table)) : null;

    string? CancelRefusal(Draft draft, string key)
    {
        // The cancel right is checked only for orders already on the server or being sent now; a
        // purely local draft can be dropped without it.
        var orderWasTracked = draft.ServerOrderId is not null
            || (_outbox?.Pending.Any(op => op.InFlight && string.Equals(op.OrderClientRequestId, draft.LocalId, StringComparison.Ordinal)) ?? false);
        if (orderWasTracked && CanCancelOrders?.Invoke() == false)
            return "У вас нет права отменять заказы — обратитесь к администратору.";
        // A prepaid order is refused only when the cancel would go to the queue.
        return draft.Prepaid && draft.ServerOrderId is not null && ShouldQueue(key, draft)
            ? PaidOrderRefusal
            : null;
    }

    TableFlushResult CancelRefused(string key, Draft draft, string error)
    {
        // A refused cancel of an empty draft still drops it, since nothing remains to keep.
        if (draft.Lines.Count == 0)
        {
            _changeLog.Drop(draft.LocalId);
            _drafts.Remove(key);
            Persist();
            OrderChanged?.Invoke(this, key);
        }
        return new TableFlushResult(false, null, error);
    }

    /// <summary>
    /// Отмена заказа стола под замком черновика. Заказ, которого сервер не получал и не получает,
    /// просто снимается со стола; иначе отмена уходит на сервер, а без связи — в очередь выгрузки.
    /// </summary>
    async Task<TableFlushResult> CancelInternalAsync(TableViewModel table, string key, Draft draft, CancellationToken ct)
    {
        if (CancelRefusal(draft, key) is { } refusal) return CancelRefused(key, draft, refusal);
        var orderId = draft.ServerOrderId;
        // A snapshot already being sent will create the order, so its cancel has to follow it.
        var sending = _outbox?.Pending.Any(op => op.InFlight && string.Equals(op.OrderClientRequestId, draft.LocalId, StringComparison.Ordinal)) ?? false;
        var changes = _changeLog.Pending(draft.LocalId);
        if (orderId is null && !sending)
        {
            // Queued snapshots are dropped with the draft; the kitchen hears of it only if it printed them.
            _changeLog.Drop(draft.LocalId);
            DropCancelled(table, key, draft, tellKitchen: draft.IsQueued);
            return new TableFlushResult(false, draft.LocalId, null);
        }
        var op = new OutboxOperation
        {
            Kind = OutboxKind.CancelOrder,
            Title = $"{table.TableTitle} · отмена заказа на {Money.Rub(draft.Total)}",
            Amount = draft.Total,
            TableId = table.ServerId,
            TableKey = key,
            OrderClientRequestId = draft.LocalId,
            OrderServerId = orderId,
            Changes = changes.ToList(),
        };
        if (orderId is not null && !ShouldQueue(key, draft))
        {
            try
            {
                await CancelOnlineAsync(orderId, changes, op.Id, ct);
                _changeLog.Drop(draft.LocalId);
                DropCancelled(table, key, draft, tellKitchen: true);
                return new TableFlushResult(true, orderId, null);
            }
            catch (Exception ex) when (CanQueue(ex))
            {
                // Сбой связи — отмена уходит в очередь.
            }
            catch (ApiException ex)
            {
                return new TableFlushResult(false, null, "Заказ не отменён: " + ex.Message);
            }
        }
        else if (_outbox is null)
            return new TableFlushResult(false, null, "Заказ не сохранён на сервере");

        // Until the cancel lands, the server still shows the order; the free mark keeps prefetch
        // from reading it back. The cancel is queued after DropCancelled, which clears the order's
        // queued operations.
        _freed.Add(key);
        _changeLog.Drop(draft.LocalId);
        DropCancelled(table, key, draft, tellKitchen: true);
        _outbox!.Enqueue(op);
        return new TableFlushResult(true, orderId, null, true);
    }

    /// <summary>
    /// Отменённый заказ сразу уходит со стола; печать узнаёт об отмене или забывает заказ.
    /// </summary>
    void DropCancelled(TableViewModel table, string key, Draft draft, bool tellKitchen)
    {
        // The receipt is built before the draft is removed, since it needs the committed lines.
        var printed = _print is null ? null : draft.ToCommittedReceiptOrder(table);
        _drafts.Remove(key);
        Sync(table, null);
        Persist();
        OrderChanged?.Invoke(this, key);
        if (printed is not null)
        {
            if (tellKitchen) _print?.BeforeCancel(printed);
            else _print?.ForgetOrder(printed.Id);
        }
        // Queued operations for this order are dropped, so a cancelled order is not sent later.
        _outbox?.DropPendingForOrder(draft.LocalId);
        ForgetRejectedSnapshots(draft);
    }

    /// <summary>Убирает из очереди отвергнутые снимки этого заказа.</summary>
    void ForgetRejectedSnapshots(Draft draft)
    {
        _outbox?.DropRejectedSnapshots(draft.LocalId, draft.ServerOrderId);
    }

    async Task<OrderDto> UpsertOnlineAsync(string tableServerId, UpsertTableOrderRequestDto request,
        string idempotencyKey, CancellationToken ct)
    {
        if (_outbox is null)
            return await _tables.UpsertOrderAsync(tableServerId, request, ct, idempotencyKey);
        // Without an outbox the request has no deadline of its own. With one, the deadline turns
        // into a TimeoutException so CanQueue sends the batch to the queue, while caller
        // cancellation still propagates as cancellation.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(SyncDeadline);
        try
        {
            return await _tables.UpsertOrderAsync(tableServerId, request, cts.Token, idempotencyKey);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _net?.ReportFailure("сервер не ответил вовремя");
            throw new TimeoutException("сервер не ответил вовремя");
        }
    }

    /// <summary>
    /// Приложить набранное на непрочитанном столе к заказу, что уже лежит на нём на сервере.
    /// </summary>
    async Task<bool> AttachUnreadAsync(TableViewModel table, string tableServerId, Draft draft,
        CancellationToken ct)
    {
        OrderDto? order;
        // Without an outbox, read errors propagate to FlushAsync. With one, a timeout or outage
        // returns false and the batch is queued.
        if (_outbox is null)
        {
            order = await _tables.CurrentOrderAsync(tableServerId, ct);
        }
        else
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(SyncDeadline);
            try { order = await _tables.CurrentOrderAsync(tableServerId, cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _net?.ReportFailure("сервер не ответил вовремя");
                return false;
            }
            catch (Exception ex) when (CanQueue(ex))
            {
                return false;
            }
        }

        draft.AttachTo(order);
        if (order is not null)
        {
            _print?.NoteWaiterItems(order);
            AppLog.Info("orders", $"{table.TableTitle}: набранное без чтения стола добавлено к его заказу {order.Id}");
        }
        Sync(table, draft);
        Persist();
        return true;
    }

    async Task CancelOnlineAsync(string orderId, IReadOnlyList<ItemChangeDto> changes,
        string idempotencyKey, CancellationToken ct)
    {
        if (_outbox is null)
        {
            await _orders.CancelAsync(orderId, changes, ct, idempotencyKey);
            return;
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(SyncDeadline);
        try
        {
            await _orders.CancelAsync(orderId, changes, cts.Token, idempotencyKey);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _net?.ReportFailure("сервер не ответил вовремя");
            throw new TimeoutException("сервер не ответил вовремя");
        }
    }

    /// <summary>
    /// Queue when offline, when this draft is already queued, or when anything is pending for the
    /// table; sending online then would overtake queued work.
    /// </summary>
    bool ShouldQueue(string tableKey, Draft? draft) =>
        _outbox is not null
        && (_net is { IsOnlineNow: false }
            || (draft?.IsQueued ?? false)
            || _outbox.HasPendingFor(tableKey));

    /// <summary>
    /// Only outages and timeouts are queued, and only when an outbox exists; other API errors reach
    /// the cashier.
    /// </summary>
    bool CanQueue(Exception ex) =>
        _outbox is not null
        && ex is ApiException { IsOutage: true } or TimeoutException;

    /// <summary>Заказ с сервера, если он уже оплачен или завершён; иначе null.</summary>
    async Task<OrderDto?> PaidOrderAsync(string orderId, CancellationToken ct)
    {
        try
        {
            var order = await _orders.GetAsync(orderId, ct);
            // An order counts as done here when it is paid or its status is Completed. If the read
            // fails, it is treated as not paid.
            return order.IsPaid || OrderStatuses.Parse(order.Status) == OrderStatus.Completed
                ? order
                : null;
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Заказ стола изменился на сервере, пока принимали оплату: черновик становится
    /// серверным, кассир перепробивает.
    /// </summary>
    async Task<TablePaymentResult> AdoptChangedOrderAsync(
        TableViewModel table, string key, Draft draft, string reason, CancellationToken ct)
    {
        var tableServerId = table.ServerId;
        if (tableServerId is not { Length: > 0 })
            return TablePaymentResult.Failed(reason);

        OrderDto? fresh;
        try
        {
            fresh = await _tables.CurrentOrderAsync(tableServerId, ct);
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            return TablePaymentResult.Failed(reason + " Перечитать заказ не удалось — повторите.");
        }

        // No current order means the table was closed elsewhere, so the payment cannot go through.
        if (fresh is null)
        {
            _drafts.Remove(key);
            Sync(table, null);
            Persist();
            OrderChanged?.Invoke(this, key);
            return TablePaymentResult.Failed("Заказ уже закрыт на другом устройстве — оплата не проведена.");
        }

        // The server version replaces the draft; the LocalId survives if it is the same order.
        // OrderChanged asks the cashier to review and pay again.
        var adopted = Draft.FromServer(fresh, draft);
        _print?.NoteWaiterItems(fresh);
        _drafts[key] = adopted;
        Sync(table, adopted);
        Persist();
        OrderChanged?.Invoke(this, key);
        return new TablePaymentResult(
            null,
            $"Заказ изменился, пока вы принимали оплату: к оплате {Money.Rub(adopted.Total)}. Проверьте состав и нажмите «Пробить» ещё раз.",
            OrderChanged: true);
    }

    /// <summary>Заказ закрыт, дописывать в него уже нельзя.</summary>
    static bool IsClosed(OrderDto order)
    {
        // Completed is not treated as closed here; only an order closed on the server, Paid or
        // Cancelled, is.
        if (order.ClosedOnServer) return true;
        var s = OrderStatuses.Parse(order.Status);
        return s is OrderStatus.Paid or OrderStatus.Cancelled;
    }

    /// <summary>
    /// Состав стола пришёл на заказ, уже закрытый на другом устройстве (оплачен или
    /// отменён). Добавленное после закрытия остаётся на столе отдельным заказом, иначе
    /// стол освобождается. Возвращает сообщение для кассира.
    /// </summary>
    string OrderClosedElsewhere(string key, Draft draft, OrderDto closed, bool background = false)
    {
        // Background application keeps an open edit open instead of turning it into a leftover.
        var split = draft.SplitFromClosed(closed, pendingStaysPending: background);
        // The change log belongs to the closed order and is dropped with it.
        _changeLog.Drop(draft.LocalId);
        if (split is not null)
        {
            _print?.CarryPrinted(draft.ServerOrderId ?? draft.LocalId,
                ReceiptOrders.FromServer(closed), split.ToReceiptOrder());
        }
        _print?.ForgetOrder(closed.Id);
        if (split is null)
            _drafts.Remove(key);
        else
            _drafts[key] = split;
        Persist();
        OrderChanged?.Invoke(this, key);
        // The message depends on whether committed lines remain on the table, not only on whether
        // a split exists.
        var remaining = split is not null && split.CommittedCount > 0;
        AppLog.Warn("orders", "снимок пришёлся на закрытый заказ " + closed.Id + ": "
            + (remaining ? "новые позиции оставлены новым заказом"
                         : "стол свободен"));
        return remaining
            ? "Заказ уже закрыт на другом устройстве (оплачен или отменён). Новые позиции оставлены на столе отдельным заказом — проверьте их и добавьте к столу ещё раз."
            : "Заказ уже закрыт на другом устройстве (оплачен или отменён) — стол свободен.";
    }

    public string? LeftoverNotice(TableViewModel table) =>
        _drafts.TryGetValue(KeyOf(table), out var d) && d.Leftover
            ? "Эти позиции остались от заказа, который закрыли на другом устройстве. На сервер они не отправлены: проверьте их и нажмите «Добавить к столу» — или снимите."
            : null;

    /// <summary>Операция из очереди дошла до сервера — обновить черновик её стола.</summary>
    void OnOutboxApplied(OutboxOperation op, OutboxResult result)
    {
        switch (op.Kind)
        {
            case OutboxKind.UpsertOrder:
                {
                    if (result.Order is not { } order || op.OrderClientRequestId is not { } localId) return;
                    var (key, draft) = FindByLocalId(localId);
                    if (draft is null)
                    {
                        // With no draft left, the cashier is warned only when the order was closed
                        // and nothing else for this LocalId is still queued.
                        if (IsClosed(order) && _outbox!.LastFor(localId) is null)
                            Warning?.Invoke(op.Title + ": заказ уже закрыт на другом устройстве (оплачен или отменён) — отправленное без связи в него не попало. Проверьте стол.");
                        return;
                    }
                    if (IsClosed(order))
                    {
                        var message = OrderClosedElsewhere(key, draft, order, background: true);
                        Warning?.Invoke(op.Title + ": " + message);
                        return;
                    }
                    _print?.AfterOrderUpsert(order, localId);
                    draft.ServerOrderId = order.Id;
                    NoteOrderNumber(order);
                    draft.SyncError = null;
                    // The draft stays queued while later operations for the same LocalId remain in
                    // the outbox.
                    draft.IsQueued = _outbox!.LastFor(localId) is not null;
                    draft.Loaded = true;
                    draft.AdoptServerItems(order);
                    Persist();
                    OrderChanged?.Invoke(this, key);
                    return;
                }

            case OutboxKind.PayOrder:
            case OutboxKind.CancelOrder:
                {
                    if (op.TableKey is not { } tableKey) return;
                    // The local free mark is cleared only once nothing more is pending for the
                    // table.
                    var changed = !_outbox!.HasPendingFor(tableKey) && _freed.Remove(tableKey);
                    // Only a clean draft of the same order is removed. A new order typed on the
                    // table since then, or one still unsent, stays.
                    if (_drafts.TryGetValue(tableKey, out var draft) && !draft.IsDirty && !draft.IsQueued
                        && (string.Equals(draft.LocalId, op.OrderClientRequestId, StringComparison.Ordinal)
                            || op.OrderServerId is not null && string.Equals(draft.ServerOrderId, op.OrderServerId, StringComparison.Ordinal)))
                    {
                        _drafts.Remove(tableKey);
                        changed = true;
                    }
                    if (!changed) return;
                    Persist();
                    OrderChanged?.Invoke(this, tableKey);
                    return;
                }

            case OutboxKind.MoveOrder:
                {
                    // FindByLocalId finds the draft where it sits now, which after a queued move
                    // is the target table.
                    var changed = op.TableKey is { } sourceKey && !_outbox!.HasPendingFor(sourceKey) && _freed.Remove(sourceKey);
                    var draftKey = string.Empty;
                    if (op.OrderClientRequestId is { } movedId)
                    {
                        var found = FindByLocalId(movedId);
                        if (found.Draft is { } d)
                        {
                            d.IsQueued = _outbox!.LastFor(movedId) is not null;
                            d.SyncError = null;
                            if (result.Order is { } moved)
                            {
                                d.ServerOrderId = moved.Id;
                                NoteOrderNumber(moved);
                                _print?.NoteWaiterItems(moved);
                                d.AdoptServerItems(moved);
                            }
                            draftKey = found.SourceKey;
                            changed = true;
                        }
                    }
                    if (!changed) return;
                    Persist();
                    if (op.TableKey is { } t) OrderChanged?.Invoke(this, t);
                    if (draftKey.Length > 0 && !string.Equals(draftKey, op.TableKey, StringComparison.Ordinal))
                        OrderChanged?.Invoke(this, draftKey);
                    return;
                }

            case OutboxKind.MoveTable:
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// Сервер отверг операцию из очереди: отвергнутый перенос возвращает заказ на
    /// прежний стол, отвергнутый состав снова ждёт отправки.
    /// </summary>
    void OnOutboxRejected(OutboxOperation op)
    {
        if (op.OrderClientRequestId is not { } localId) return;
        if (op.Kind == OutboxKind.MoveOrder)
        {
            var moved = FindByLocalId(localId);
            if (moved.Draft is not { } target) return;
            target.IsQueued = _outbox!.LastFor(localId) is not null;
            target.SyncError = op.LastError;
            // A rejected move puts the order back on its original table, but only if that table
            // has not gained a draft of its own meanwhile; otherwise it stays where it is, with
            // the error.
            if (op.TableKey is { } drainKey && !string.Equals(drainKey, moved.SourceKey, StringComparison.Ordinal)
                && !_drafts.ContainsKey(drainKey))
            {
                Relocate(moved.SourceKey, drainKey, target);
                _freed.Remove(drainKey);
                Persist();
                OrderChanged?.Invoke(this, moved.SourceKey);
                OrderChanged?.Invoke(this, drainKey);
                return;
            }
            Persist();
            OrderChanged?.Invoke(this, moved.SourceKey);
            return;
        }
        if (op.Kind != OutboxKind.UpsertOrder) return;

        var (key, draft) = FindByLocalId(localId);
        if (draft is null) return;
        draft.IsQueued = _outbox!.LastFor(localId) is not null;
        // A rejected batch is marked dirty again so the next flush resends it.
        draft.IsDirty = true;             // отвергнутый состав снова ждёт отправки
        draft.SyncError = op.LastError;
        Persist();
        OrderChanged?.Invoke(this, key);
    }

    (string SourceKey, Draft? Draft) FindByLocalId(string localId)
    {
        foreach (var pair in _drafts)
            if (string.Equals(pair.Value.LocalId, localId, StringComparison.Ordinal))
                return (pair.Key, pair.Value);
        return (string.Empty, null);
    }

    void Relocate(string fromKey, string toKey, Draft draft)
    {
        _drafts.Remove(fromKey);
        _drafts[toKey] = draft;
        // The target table stops being marked free, since it now holds this order.
        _freed.Remove(toKey);
    }

    void BeginEdit(Draft draft)
    {
        // The saved state is captured once per edit, together with the change ids already pending,
        // so Discard knows what existed before.
        if (draft.Base is null)
            draft.BeginEdit(_changeLog.Pending(draft.LocalId).Select(static c => c.ChangeId));
    }

    Draft EnsureDraft(TableViewModel table)
    {
        var key = KeyOf(table);
        if (_drafts.TryGetValue(key, out var existing)) return existing;
        // Стол, про который уже известно, что он свободен, с сервера дочитывать не нужно.
        var fresh = new Draft { Loaded = _confirmedFree.Remove(key) };
        _drafts[key] = fresh;
        _freed.Remove(key);
        return fresh;
    }

    void AfterEdit(TableViewModel table, Draft draft)
    {
        draft.IsDirty = true;
        draft.Version++;
        // Clearing the server total makes Total the local sum of the edited lines. Version grows
        // so sends in flight and background reads see the edit.
        draft.ServerTotal = null;
        Sync(table, draft);
        Persist();
        OrderChanged?.Invoke(this, KeyOf(table));
    }

    static void Sync(TableViewModel table, Draft? draft)
    {
        // Стол считается занятым только сохранённым составом: набранное, но ещё
        // не добавленное к столу, плитку не меняет.
        table.Total = draft?.CommittedTotal ?? 0m;
        // Typing not yet committed leaves the tile unchanged.
        table.IsOccupied = draft is { CommittedCount: > 0 };
    }

    void Restore()
    {
        var file = _cache?.Read<TableDraftsFile>(CacheKey);
        if (file is null) return;
        foreach (var snapshot in file.Drafts)
        {
            if (snapshot.TableKey is not { Length: > 0 } key) continue;
            if (Draft.FromSnapshot(snapshot) is not { } draft) continue;
            draft.IsQueued = _outbox?.LastFor(draft.LocalId) is not null;
            // The cache says the draft was queued but the outbox no longer holds it, so it is
            // resent. Requeue applies only without a server order id and makes the next flush skip
            // attaching to the table's order.
            if (snapshot.IsQueued && !draft.IsQueued && !draft.IsDirty)
            {
                draft.IsDirty = true;
                draft.Requeue = draft.ServerOrderId is null;
                AppLog.Warn("orders", "стол " + key + ": снимок заказа числился в очереди, но в очереди его нет — заказ снова помечен неотправленным");
            }
            _drafts[key] = draft;
            // Change ids that belonged to the saved state when the cache was written are handed
            // back to the change log.
            if (snapshot.CommittedChangeIds is { } committed)
                _changeLog.Revert(draft.LocalId, committed.ToHashSet(StringComparer.Ordinal));
        }
        // A local free mark survives a restart only while the outbox still holds an operation for
        // that table.
        foreach (var key in file.FreedTables)
            if (key is { Length: > 0 } && !_drafts.ContainsKey(key) && _outbox?.HasPendingFor(key) == true)
                _freed.Add(key);
        if (_drafts.Count > 0 || _freed.Count > 0)
            AppLog.Info("orders", $"из кэша поднято черновиков: {_drafts.Count}, столов, освобождённых локально: {_freed.Count}");
    }

    void Persist()
    {
        if (_cache is null) return;
        var file = new TableDraftsFile();
        foreach (var (key, draft) in _drafts)
        {
            // Только что открытый пустой стол в кэш не пишется.
            if (draft.Base is { Lines.Count: 0, IsDirty: false } && !draft.IsQueued && draft.ServerOrderId is null)
                continue;
            file.Drafts.Add(draft.ToSnapshot(key));
        }
        file.FreedTables.AddRange(_freed);
        _cache.Write(CacheKey, file);
    }

    /// <summary>Черновик одного стола: набранное и сохранённое (<see cref="Base"/>).</summary>
    sealed class Draft
    {
        static readonly IReadOnlySet<string> EmptyIds = new HashSet<string>(StringComparer.Ordinal);

        public string LocalId { get; private init; } = Guid.NewGuid().ToString("N");
        public DateTimeOffset CreatedAt { get; private init; } = DateTimeOffset.Now;
        public Dictionary<string, OrderLine> Lines { get; } = new(StringComparer.Ordinal);
        public List<string> Order { get; } = new();
        public string Comment { get; set; } = string.Empty;
        public string ClientPhone { get; set; } = string.Empty;
        public string DeliveryAddress { get; set; } = string.Empty;
        public SemaphoreSlim Gate { get; } = new(1, 1);

        public string? ServerOrderId { get; set; }
        public bool IsDirty { get; set; }
        public bool IsSyncing { get; set; }
        public bool IsQueued { get; set; }
        public string? SyncError { get; set; }
        public DraftBase? Base { get; set; }
        public bool Loaded { get; set; }
        public bool Leftover { get; set; }
        public bool Requeue { get; set; }
        public bool Prepaid { get; set; }
        public int Version { get; set; }
        public int Commits { get; set; }
        public int Pushes { get; private set; }
        public decimal? ServerTotal { get; set; }

        /// <summary>
        /// An edit is pending when lines or details differ from the saved state; a Base identical
        /// to the current state is not counted.
        /// </summary>
        public bool HasPendingEdit =>
            Base is { } b && (!b.Lines.SequenceEqual(Snapshot()) || b.Comment != Comment
                || b.ClientPhone != ClientPhone || b.DeliveryAddress != DeliveryAddress);

        public IReadOnlyList<OrderLine> CommittedLines => Base?.Lines ?? Snapshot();

        /// <summary>
        /// The tile shows the saved state: Base when an edit is open, otherwise the current lines.
        /// </summary>
        public decimal CommittedTotal => Base is { } b ? b.Lines.Sum(static l => l.Subtotal) : Total;

        public int CommittedCount => Base?.Lines.Count ?? Lines.Count;

        public decimal Total
        {
            get
            {
                // A server total takes precedence until the next edit or SetLines clears it.
                if (ServerTotal is { } server) return server;
                var sum = 0m;
                foreach (var line in Lines.Values) sum += line.Subtotal;
                return sum;
            }
        }

        public int UnitCount
        {
            get
            {
                var count = 0;
                foreach (var line in Lines.Values) count += line.Quantity;
                return count;
            }
        }

        public void BeginEdit(IEnumerable<string> pendingChangeIds)
        {
            if (Base is null)
                Base = new DraftBase(Snapshot(), Comment, ClientPhone, DeliveryAddress, IsDirty, Loaded,
                    new HashSet<string>(pendingChangeIds, StringComparer.Ordinal));
        }

        public void RestoreBase()
        {
            if (Base is not { } before) return;
            SetLines(before.Lines);
            Comment = before.Comment;
            ClientPhone = before.ClientPhone;
            DeliveryAddress = before.DeliveryAddress;
            IsDirty = before.IsDirty;
            Base = null;
        }

        /// <summary>
        /// Кладёт набранное поверх прочитанного с сервера заказа. Если на столе теперь
        /// другой заказ, набранное уходит в новый черновик (второй элемент — true).
        /// </summary>
        public (Draft Draft, bool Split) ApplyLoaded(OrderDto? order)
        {
            if (Base is not { } before) return (this, false);
            var server = order is null ? new List<OrderLine>() : LinesOf(order);
            // Split only when the saved state came from the server and the table now holds a
            // different order (or none). Typing on a table that was never loaded is instead merged
            // into whatever the server has.
            var split = before.Loaded && !string.Equals(ServerOrderId, order?.Id, StringComparison.Ordinal);
            var target = split ? new Draft { IsDirty = true, Version = Version } : this;
            target.SetLines(split
                ? MergeLines(server, Additions(before.Lines, Snapshot()))
                : Rebase(before.Lines, Snapshot(), server));
            // For the order details, a value the cashier changed during the edit wins; an
            // unchanged one follows the server.
            target.Comment = Comment != before.Comment ? Comment : order?.Comment ?? string.Empty;
            target.ClientPhone = ClientPhone != before.ClientPhone ? ClientPhone : order?.ClientPhone ?? string.Empty;
            target.DeliveryAddress = DeliveryAddress != before.DeliveryAddress ? DeliveryAddress : order?.DeliveryAddress ?? string.Empty;
            target.ServerOrderId = order?.Id;
            target.Prepaid = order is not null && HasPaidPayment(order);
            target.Loaded = true;
            // The new Base is the server state, clean and loaded. It keeps the pending change ids
            // only when the edit stayed on this draft.
            target.Base = new DraftBase(server, order?.Comment ?? string.Empty, order?.ClientPhone ?? string.Empty,
                order?.DeliveryAddress ?? string.Empty, false, true, split ? EmptyIds : before.ChangeIds);
            return (target, split);
        }

        /// <summary>Прикладывает набранное к заказу, найденному на столе.</summary>
        public void AttachTo(OrderDto? order)
        {
            // With no order on the table, the draft only becomes loaded.
            Loaded = true;
            if (order is null)
            {
                Base = Base is { } b ? b with { Loaded = true } : null;
                return;
            }
            // The table already holds the order created from this draft's LocalId, so its lines
            // are ours and nothing is merged.
            if (order.ClientRequestId is { Length: > 0 } requestId
                && string.Equals(requestId, LocalId, StringComparison.Ordinal))
            {
                // На столе уже наш же заказ.
                ServerOrderId = order.Id;
                Prepaid = HasPaidPayment(order);
                Base = Base is { } b ? b with { Loaded = true } : null;
                return;
            }
            var server = LinesOf(order);
            if (Base is { } before)
            {
                // Server lines plus the saved state become the new Base; the open edit is rebased
                // onto that merge so it stays an edit.
                var merged = MergeLines(server, before.Lines);
                SetLines(Rebase(before.Lines, Snapshot(), merged));
                Base = before with
                {
                    Lines = merged,
                    Comment = TypedOrTable(before.Comment, order.Comment),
                    ClientPhone = TypedOrTable(before.ClientPhone, order.ClientPhone),
                    DeliveryAddress = TypedOrTable(before.DeliveryAddress, order.DeliveryAddress),
                    Loaded = true,
                };
            }
            else
                SetLines(MergeLines(server, Snapshot()));
            ServerOrderId = order.Id;
            Prepaid = HasPaidPayment(order);
            Comment = TypedOrTable(Comment, order.Comment);
            ClientPhone = TypedOrTable(ClientPhone, order.ClientPhone);
            DeliveryAddress = TypedOrTable(DeliveryAddress, order.DeliveryAddress);
        }

        /// <summary>
        /// Отделяет от закрытого заказа то, чего в нём нет. Null — отделять нечего.
        /// </summary>
        public Draft? SplitFromClosed(OrderDto closed, bool pendingStaysPending = false)
        {
            var closedLines = LinesOf(closed);
            // Without pendingStaysPending, or with no open edit, everything beyond the closed
            // order becomes one leftover draft. Leftover drafts are not sent automatically when
            // leaving.
            if (!pendingStaysPending || Base is not { } before)
            {
                var added = Additions(closedLines, Snapshot());
                if (added.Count == 0) return null;
                var leftover = new Draft
                {
                    Comment = Comment,
                    ClientPhone = ClientPhone,
                    DeliveryAddress = DeliveryAddress,
                    IsDirty = true,
                    Leftover = true,
                };
                leftover.SetLines(added);
                return leftover;
            }

            // Otherwise committed extras become a leftover that must be sent again, and typing
            // that was never committed stays an open edit over them. Version 1 marks that edit as
            // newer than anything sent.
            var committed = Additions(closedLines, before.Lines);
            var pending = Additions(before.Lines, Snapshot());
            if (committed.Count == 0 && pending.Count == 0) return null;
            var split = new Draft
            {
                Comment = before.Comment,
                ClientPhone = before.ClientPhone,
                DeliveryAddress = before.DeliveryAddress,
                IsDirty = committed.Count > 0,
                Leftover = committed.Count > 0,
            };
            split.SetLines(committed);
            if (pending.Count > 0)
            {
                // Набранное и не принятое остаётся правкой поверх отделённого.
                split.BeginEdit(Array.Empty<string>());
                split.SetLines(MergeLines(committed, pending));
                split.Comment = Comment;
                split.ClientPhone = ClientPhone;
                split.DeliveryAddress = DeliveryAddress;
                split.IsDirty = true;
                split.Version = 1;
            }
            return split;
        }

        public ReceiptOrder ToReceiptOrder() =>
            ReceiptOrders.FromLocal(ServerOrderId ?? LocalId, 0, null, null, null, null, null, Snapshot(), 0);

        public SentSnapshot Capture() =>
            new(Version, Commits, Snapshot(), Comment, ClientPhone, DeliveryAddress);

        public void MarkSent(SentSnapshot sent)
        {
            // Pushes grows on every completed send, online or queued. ReadOrderAsync compares it
            // to tell that a send happened while it was reading.
            Pushes++;
            // If Version is unchanged, nothing was typed while the batch was in flight, so the
            // draft is clean. If Commits changed, the cashier committed during the flight; the
            // existing Base is then left alone. Otherwise the sent snapshot becomes the saved
            // state and the later edit stays open on top of it.
            if (Version == sent.Version)
            {
                IsDirty = false;
                Base = null;
                return;
            }
            if (Commits != sent.Commits) return;
            // Пока пакет был в пути, состав правили дальше: отправленное становится сохранённым.
            Base = new DraftBase(sent.Lines, sent.Comment, sent.ClientPhone, sent.DeliveryAddress, false, true, EmptyIds);
        }

        public static Draft FromServer(OrderDto order, Draft? previous = null)
        {
            var draft = new Draft
            {
                LocalId = previous is not null && string.Equals(previous.ServerOrderId, order.Id, StringComparison.Ordinal)
                    ? previous.LocalId
                    : Guid.NewGuid().ToString("N"),
                ServerOrderId = order.Id,
                Comment = order.Comment ?? string.Empty,
                ClientPhone = order.ClientPhone ?? string.Empty,
                DeliveryAddress = order.DeliveryAddress ?? string.Empty,
                CreatedAt = order.CreatedAt,
                Loaded = true,
            };
            draft.Fill(order);
            return draft;
        }

        public static Draft? FromSnapshot(TableDraftSnapshot s)
        {
            if (s.LocalId is not { Length: > 0 }) return null;
            var draft = new Draft
            {
                LocalId = s.LocalId,
                CreatedAt = s.CreatedAt,
                ServerOrderId = s.ServerOrderId,
                Comment = s.Comment ?? string.Empty,
                ClientPhone = s.ClientPhone ?? string.Empty,
                DeliveryAddress = s.DeliveryAddress ?? string.Empty,
                IsDirty = s.IsDirty,
                SyncError = s.SyncError,
                Loaded = !s.Unread,
                Leftover = s.Leftover,
                Prepaid = s.Prepaid,
                Requeue = s.Requeue,
            };
            foreach (var line in s.Lines)
            {
                // Lines without a dish id or with zero quantity are skipped. If two lines share a
                // key, the first one wins.
                if (line.DishId is not { Length: > 0 } dishId || line.Quantity <= 0) continue;
                IReadOnlyList<Modifier> modifiers = line.Modifiers is { Count: > 0 } mods
                    ? mods.Select(static m => new Modifier(m.Id ?? string.Empty, m.Name ?? string.Empty, m.Price)).ToList()
                    : Array.Empty<Modifier>();
                var note = NoteOf(line.Comment);
                var key = LineKeyOf(dishId, modifiers, note);
                if (draft.Lines.ContainsKey(key)) continue;
                draft.Lines[key] = new OrderLine(key, dishId, line.Name ?? string.Empty, line.UnitPrice, line.Quantity,
                    modifiers, line.SectionName, line.ServerItemIds is { Count: > 0 } ids ? ids : null, note);
                draft.Order.Add(key);
            }
            return draft;
        }

        public TableDraftSnapshot ToSnapshot(string tableKey)
        {
            // The snapshot stores the saved details and lines (Base when an edit is open), so a
            // restart restores the last committed state.
            var comment = Base?.Comment ?? Comment;
            var phone = Base?.ClientPhone ?? ClientPhone;
            var address = Base?.DeliveryAddress ?? DeliveryAddress;
            var snapshot = new TableDraftSnapshot
            {
                TableKey = tableKey,
                LocalId = LocalId,
                CreatedAt = CreatedAt,
                ServerOrderId = ServerOrderId,
                Comment = OrNull(comment),
                ClientPhone = OrNull(phone),
                DeliveryAddress = OrNull(address),
                IsDirty = Base?.IsDirty ?? IsDirty,
                IsQueued = IsQueued,
                SyncError = SyncError,
                Unread = !Loaded && ServerOrderId is null,
                Leftover = Leftover,
                Prepaid = Prepaid,
                Requeue = Requeue && ServerOrderId is null,
                CommittedChangeIds = Base?.ChangeIds.ToList(),
            };
            foreach (var line in CommittedLines)
            {
                snapshot.Lines.Add(new OrderLineSnapshot
                {
                    DishId = line.DishId,
                    Name = line.Name,
                    UnitPrice = line.UnitPrice,
                    Quantity = line.Quantity,
                    SectionName = line.SectionName,
                    Modifiers = line.Modifiers.Count == 0
                        ? null
                        : line.Modifiers.Select(static m => new ModifierSnapshot { Id = m.Id, Name = m.Name, Price = m.Price }).ToList(),
                    ServerItemIds = line.ServerItemIds is { Count: > 0 } ids ? ids.ToList() : null,
                    Comment = line.Comment,
                });
            }
            return snapshot;
        }

        public ReceiptOrder ToReceiptOrder(TableViewModel table, int discountPercent = 0) =>
            ReceiptOrders.FromLocal(ServerOrderId ?? LocalId, 0, table.Number.ToString(CultureInfo.InvariantCulture),
                table.Zone.BackendValue(), ClientPhone, DeliveryAddress, Comment, Snapshot(), discountPercent);

        public ReceiptOrder ToCommittedReceiptOrder(TableViewModel table) =>
            ReceiptOrders.FromLocal(ServerOrderId ?? LocalId, 0, table.Number.ToString(CultureInfo.InvariantCulture),
                table.Zone.BackendValue(), Base?.ClientPhone ?? ClientPhone, Base?.DeliveryAddress ?? DeliveryAddress,
                Base?.Comment ?? Comment, CommittedLines, 0);

        /// <summary>Позиции с сервера (с их id) заменяют отправленный состав, если после него ничего не набрали.</summary>
        public void AdoptServerItems(OrderDto order)
        {
            if (order.Items.Count == 0) return;
            Prepaid = HasPaidPayment(order);
            // Server items replace the lines only when nothing was typed or queued since,
            // otherwise the typing would be lost. The prepaid flag is updated either way.
            if (IsDirty || IsQueued) return;
            Lines.Clear();
            Order.Clear();
            Fill(order);
        }

        public List<OrderLine> Snapshot()
        {
            var lines = new List<OrderLine>(Order.Count);
            foreach (var key in Order)
                if (Lines.TryGetValue(key, out var line))
                    lines.Add(line);
            return lines;
        }

        public UpsertTableOrderRequestDto ToRequest(IReadOnlyList<ItemChangeDto> changes, TableZone zone) =>
            new()
            {
                Items = Snapshot().Select(static line => new UpsertTableOrderItemDto
                {
                    DishId = line.DishId,
                    Quantity = line.Quantity,
                    Comment = line.Comment,
                    Modifiers = line.Modifiers.Count == 0
                        ? null
                        : line.Modifiers.Select(static m => new UpsertOrderModifierDto
                        {
                            Id = m.Id.Length == 0 ? null : m.Id,
                            Name = m.Name,
                            Price = m.Price,
                        }).ToList(),
                    ServerItemIds = line.ServerItemIds is { Count: > 0 } ids ? ids.ToList() : null,
                }).ToList(),
                Comment = OrNull(Comment),
                CustomerPhone = OrNull(ClientPhone),
                DeliveryAddress = OrNull(DeliveryAddress),
                OrderType = zone.BackendValue(),
                OrderId = ServerOrderId,
                ClientRequestId = LocalId,
                ClientCreatedAt = CreatedAt.ToUniversalTime().ToString("o"),
                ItemChanges = changes.ToList(),
                MergeWaiterItems = true,
            };

        void Fill(OrderDto order)
        {
            SetLines(LinesOf(order));
            // SetLines clears ServerTotal, so it has to run before this assignment; swapped, the
            // server total would always be lost. Only a positive server total is kept, otherwise
            // Total falls back to the sum of the lines.
            ServerTotal = order.Total > 0 ? order.Total : null;
            Prepaid = HasPaidPayment(order);
        }

        static bool HasPaidPayment(OrderDto order) =>
            order.IsPaid || order.Payments?.Exists(static p => p.IsPaidRow) == true;

        void SetLines(IEnumerable<OrderLine> lines)
        {
            Lines.Clear();
            Order.Clear();
            ServerTotal = null;
            foreach (var line in lines)
                if (Lines.TryAdd(line.LineKey, line))
                    Order.Add(line.LineKey);
        }

        static List<OrderLine> MergeLines(IReadOnlyList<OrderLine> server, IReadOnlyList<OrderLine> added)
        {
            var merged = new List<OrderLine>(server);
            foreach (var line in added)
            {
                // A line with the same key raises the existing quantity; new keys are appended
                // after the server lines.
                var at = merged.FindIndex(l => l.LineKey == line.LineKey);
                if (at >= 0)
                    merged[at] = merged[at] with { Quantity = merged[at].Quantity + line.Quantity };
                else
                    merged.Add(line);
            }
            return merged;
        }

        /// <summary>Переносит правку (разницу между before и now) на состав с сервера.</summary>
        static List<OrderLine> Rebase(IReadOnlyList<OrderLine> before, IReadOnlyList<OrderLine> now,
            IReadOnlyList<OrderLine> server)
        {
            var delta = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var line in before)
                delta[line.LineKey] = delta.GetValueOrDefault(line.LineKey) - line.Quantity;
            foreach (var line in now)
                delta[line.LineKey] = delta.GetValueOrDefault(line.LineKey) + line.Quantity;

            var result = new List<OrderLine>(server.Count + now.Count);
            var onServer = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in server)
            {
                onServer.Add(line.LineKey);
                var qty = line.Quantity + delta.GetValueOrDefault(line.LineKey);
                if (qty > 0) result.Add(line with { Quantity = qty });
            }
            foreach (var line in now)
            {
                if (onServer.Contains(line.LineKey)) continue;
                var qty = delta.GetValueOrDefault(line.LineKey);
                if (qty > 0) result.Add(line with { Quantity = qty, ServerItemIds = null });
            }
            return result;
        }

        /// <summary>Что в now добавлено сверх before.</summary>
        static List<OrderLine> Additions(IReadOnlyList<OrderLine> before, IReadOnlyList<OrderLine> now)
        {
            var had = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var line in before)
                had[line.LineKey] = had.GetValueOrDefault(line.LineKey) + line.Quantity;
            var added = new List<OrderLine>();
            foreach (var line in now)
            {
                // Only positive growth counts; reduced or removed lines add nothing. Example:
                // before A×2, now A×3 and B×1 gives A×1 and B×1.
                var qty = line.Quantity - had.GetValueOrDefault(line.LineKey);
                if (qty > 0) added.Add(line with { Quantity = qty, ServerItemIds = null });
            }
            return added;
        }

        static List<OrderLine> LinesOf(OrderDto order)
        {
            var lines = new List<OrderLine>(order.Items.Count);
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in order.Items)
            {
                // Items without a dish id are not loaded. Items with the same line key are merged
                // into one line that collects every server item id. Example: two items of one dish
                // at quantity 1 give quantity 2 and two ids.
                if (item.DishId is not { Length: > 0 } dishId) continue;
                IReadOnlyList<Modifier> modifiers = item.Modifiers is { Count: > 0 } mods
                    ? mods.Select(static m => new Modifier(m.Id ?? string.Empty, m.Name, m.Price.GetValueOrDefault())).ToList()
                    : Array.Empty<Modifier>();
                var note = NoteOf(item.Comment);
                var key = LineKeyOf(dishId, modifiers, note);
                if (index.TryGetValue(key, out var at))
                {
                    var existing = lines[at];
                    lines[at] = existing with
                    {
                        Quantity = existing.Quantity + item.Quantity,
                        ServerItemIds = [.. existing.ServerItemIds ?? [], item.Id],
                    };
                }
                else
                {
                    index[key] = lines.Count;
                    lines.Add(new OrderLine(key, dishId, item.Name, item.Price, item.Quantity, modifiers,
                        item.SectionName, [item.Id], note));
                }
            }
            return lines;
        }

        static string? OrNull(string value) => value.Length != 0 ? value : null;

        /// <summary>Набранное кассиром важнее того, что лежит на столе.</summary>
        internal static string TypedOrTable(string typed, string? onTable) =>
            typed.Length > 0 ? typed : onTable ?? string.Empty;
    }

    sealed record DraftBase(IReadOnlyList<OrderLine> Lines, string Comment, string ClientPhone,
        string DeliveryAddress, bool IsDirty, bool Loaded, IReadOnlySet<string> ChangeIds);

    sealed record SentSnapshot(int Version, int Commits, IReadOnlyList<OrderLine> Lines, string Comment,
        string ClientPhone, string DeliveryAddress);
}
