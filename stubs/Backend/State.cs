// Stand-in for the cashier backend: its in-memory state — devices, shifts, tables, orders and
// payments — and the work the routes do on it. Seeded from seed.json; nothing is kept on disk.
using System.Text.Json;
using System.Text.Json.Nodes;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Stubs.Backend;

/// <summary>
/// Everything the stand-in knows. Callers hold <see cref="Gate"/> around each call, so a route's
/// work is one step; realtime frames go out through <see cref="Publish"/>.
/// </summary>
public sealed partial class BackendState
{
    public readonly Lock Gate = new();
    private readonly Seed _seed;
    private readonly JsonSerializerOptions _json;
    private readonly HashSet<string> _codes;
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly List<TableRow> _tables;
    private readonly List<OrderRow> _orders = new();
    private readonly List<ShiftRow> _shifts = new();
    private readonly List<PaymentRow> _payments = new();
    private readonly List<MoneyMove> _moves = new();
    private readonly Dictionary<string, Reply> _idempotent = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SyncResponseDto.SyncResult> _synced = new(StringComparer.Ordinal);
    private int _orderNumber;
    private int _shiftNumber;

    public BackendState(Seed seed, JsonSerializerOptions json)
    {
        _seed = seed;
        _json = json;
        _codes = new HashSet<string>(seed.PairingCodes.Select(c => c.Trim()), StringComparer.Ordinal);
        _tables = seed.Tables.Select((t, i) => new TableRow("tbl-" + (i + 1), t.Number, t.Zone, t.Capacity, t.PositionX, t.PositionY)).ToList();
        _menu = seed.Menu;
        _board = seed.MenuBoard;
        _stock = seed.StockItems.ToList();
    }

    /// <summary>A realtime frame for the devices' sockets.</summary>
    public Action<KitchenTicketsFrameDto> Publish { get; set; } = _ => { };

    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..12];

    private void Note(string type, string? tableId = null, string source = "cash")
        => Publish(new KitchenTicketsFrameDto { Type = type, TableId = tableId, Source = source });

    // ── devices ─────────────────────────────────────────────────────────────

    public Device? DeviceByKey(string? key)
        => key is { Length: > 0 } && _devices.TryGetValue(key, out var device) ? device : null;

    public Reply Pair(DevicePairRequestDto body)
    {
        if (!_codes.Remove(body.Code.Trim()))
            return Reply.Fail(400, "PAIRING_CODE_INVALID",
                "Код привязки не найден или уже использован. Получите новый код в кабинете заведения.");
        var name = body.DeviceName.Trim() is { Length: > 0 } n ? n : "Касса";
        var device = new Device(NewId("dev"), "dk_" + Guid.NewGuid().ToString("N"), name);
        _devices[device.Key] = device;
        return Reply.Ok(new DevicePairResponseDto
        {
            ApiKey = device.Key,
            Device = new DevicePairResponseDto.PairedDevice
            {
                Id = device.Id, Name = device.Name,
                EstablishmentId = _seed.Establishment.Id, EstablishmentName = _seed.Establishment.Name,
            },
        });
    }

    public Reply Heartbeat(Device device, HeartbeatRequestDto body)
    {
        device.LastSeen = Now();
        device.LastBeat = body;
        return Reply.Ok(new SyncResponseDto());
    }

    /// <summary>
    /// The first answer to an Idempotency-Key, kept per device: a repeat gets it again and changes
    /// nothing. Answers of 5xx are not kept, so a retry does the work.
    /// </summary>
    public Reply Once(Device device, string? key, Func<Reply> work)
    {
        if (key is not { Length: > 0 }) return work();
        var scoped = device.Id + ":" + key;
        if (_idempotent.TryGetValue(scoped, out var first)) return first;
        var reply = work();
        if (reply.Status < 500) _idempotent[scoped] = reply;
        return reply;
    }

    private bool Can(string permission)
        => _seed.DeviceConfig.Permissions is not { } list || list.Contains(permission, StringComparer.Ordinal);

    private static Reply Forbidden(string what) => Reply.Fail(403, "PERMISSION_DENIED", "Нет права: " + what);

    // ── shifts ──────────────────────────────────────────────────────────────

    private ShiftRow? OpenShift => _shifts.LastOrDefault(s => s.ClosedAt is null);

    private ShiftRow? ShiftAt(DateTimeOffset at)
        => _shifts.LastOrDefault(s => s.OpenedAt <= at && (s.ClosedAt is null || s.ClosedAt > at)) ?? OpenShift;

    public Reply ActiveShift()
        => Reply.Ok(new ShiftEnvelopeDto { Shift = (OpenShift ?? _shifts.LastOrDefault()) is { } s ? ShiftOf(s) : null });

    public Reply OpenShiftNow(Device device, OpenShiftRequestDto body)
    {
        if (!Can("shift.open")) return Forbidden("открывать смену");
        if (OpenShift is { } open) return Reply.Fail(409, "SHIFT_ALREADY_OPEN", $"Смена №{open.Number} уже открыта");
        if (body.OpeningCash < 0) return Reply.Fail(400, "VALIDATION", "Размен не может быть отрицательным");
        var shift = new ShiftRow(NewId("shift"), ++_shiftNumber, body.CashierName ?? device.Name, Now(), body.OpeningCash ?? 0m);
        _shifts.Add(shift);
        Note("shift.opened");
        return Reply.Ok(new ShiftResponseDto { Shift = ShiftOf(shift) });
    }

    public Reply CloseShiftNow(CloseShiftRequestDto body)
    {
        if (!Can("shift.close")) return Forbidden("закрывать смену");
        if (OpenShift is not { } shift) return Reply.Fail(409, "SHIFT_NOT_OPEN", "Смена не открыта");
        if (body.ClosingCash < 0) return Reply.Fail(400, "VALIDATION", "Наличные не могут быть отрицательными");
        shift.ClosingCash = body.ClosingCash ?? ExpectedCash(shift);
        shift.ClosedAt = Now();
        Note("shift.closed");
        return Reply.Ok(new ShiftResponseDto { Shift = ShiftOf(shift) });
    }

    /// <summary>The drawer as the program reckons it: opening cash plus cash takings, less cash refunds, payouts and expenses.</summary>
    private decimal ExpectedCash(ShiftRow shift)
    {
        var t = Totals(shift);
        return shift.OpeningCash + t.Cash - (t.CashRefunds ?? 0) - (t.CashPayouts ?? 0) - (t.CashExpenses ?? 0);
    }

    /// <summary>
    /// Totals from what happened in the shift: each channel counts its part of every payment
    /// (a mixed payment's cash part is in Cash), Mixed is the sum of mixed payments; refunds,
    /// payouts and expenses come from the money moves recorded in it.
    /// </summary>
    private ShiftTotalsDto Totals(ShiftRow shift)
    {
        var pays = _payments.Where(p => p.ShiftId == shift.Id).ToList();
        decimal Moves(string kind) => _moves.Where(m => m.ShiftId == shift.Id && m.Kind == kind).Sum(m => m.Rubles);
        return new ShiftTotalsDto
        {
            Total = pays.Sum(p => p.Amount),
            Cash = pays.Sum(p => p.Cash), Card = pays.Sum(p => p.Card),
            Transfer = pays.Sum(p => p.Transfer), Qrcode = pays.Sum(p => p.Qrcode),
            Mixed = pays.Where(p => p.Method == "mixed").Sum(p => p.Amount),
            Orders = pays.Select(p => p.OrderId).Distinct().Count(),
            CashRefunds = Moves(MoneyMove.CashRefund), CashPayouts = Moves(MoneyMove.CashPayout),
            CashExpenses = Moves(MoneyMove.CashExpense), TransferPayouts = Moves(MoneyMove.TransferPayout),
            TransferExpenses = 0m,
        };
    }

    private ShiftDto ShiftOf(ShiftRow s)
    {
        var totals = Totals(s);
        if (s.ClosingCash is { } closing)
            totals = totals with { CashDiff = closing - (s.OpeningCash + totals.Cash - totals.CashRefunds!.Value - totals.CashPayouts!.Value - totals.CashExpenses!.Value) };
        return new ShiftDto
        {
            Id = s.Id, ShiftNumber = s.Number, CashierName = s.CashierName, OpenedAt = s.OpenedAt, ClosedAt = s.ClosedAt,
            OpeningCash = s.OpeningCash, ClosingCash = s.ClosingCash,
            MaxDiscountPercent = _seed.Establishment.MaxDiscountPercent, Totals = totals,
        };
    }

    /// <summary>Cash the drawer of the open shift holds, in kopecks; null without an open shift.</summary>
    private long? DrawerKopecks => OpenShift is { } s ? (long)Math.Round(ExpectedCash(s) * 100m) : null;

    /// <summary>
    /// A payout from the drawer larger than the cash in it is refused with KASSA_CASH_SHORTAGE and
    /// the figures, unless the cashier agreed to go negative.
    /// </summary>
    private Reply? CashCheck(long amount, bool allowNegative)
    {
        if (OpenShift is not { } shift)
            return Reply.Fail(409, "SHIFT_NOT_OPEN", "Смена не открыта — выдать деньги из кассы нельзя");
        var available = DrawerKopecks!.Value;
        if (allowNegative || available >= amount) return null;
        return Reply.Fail(409, "KASSA_CASH_SHORTAGE", "В кассе недостаточно наличных", new JsonObject
        {
            ["shift_number"] = shift.Number, ["available"] = available, ["amount"] = amount,
            ["shortage"] = amount - available, ["after_payment"] = available - amount,
        });
    }

    private void Move(string kind, long kopecks)
    {
        if (OpenShift is { } shift && kopecks != 0) _moves.Add(new MoneyMove(shift.Id, kind, kopecks / 100m));
    }

    // ── tables ──────────────────────────────────────────────────────────────

    private OrderRow? CurrentOrder(string tableId)
        => _orders.LastOrDefault(o => o.TableId == tableId && !o.Order.ClosedOnServer);

    private TableDto TableOf(TableRow t)
    {
        var order = CurrentOrder(t.Id)?.Order;
        return new TableDto
        {
            Id = t.Id, Number = t.Number.ToString(), Zone = t.Zone, IsActive = t.Active,
            PositionX = t.X, PositionY = t.Y, HasOrder = order is not null,
            Status = order is null ? "free" : "occupied", CurrentOrder = order,
        };
    }

    public Reply Tables() => Reply.Ok(new TablesListResponseDto { Results = _tables.Select(TableOf).ToList() });

    public Reply CreateTable(CreateTableRequestDto body)
    {
        if (body.Zone is not ("hall" or "takeaway")) return Reply.Fail(400, "VALIDATION", "Зона стола — hall или takeaway");
        if (body.Number <= 0) return Reply.Fail(400, "VALIDATION", "Номер стола должен быть больше нуля");
        if (_tables.Any(t => t.Active && t.Zone == body.Zone && t.Number == body.Number))
            return Reply.Fail(409, "TABLE_EXISTS", $"Стол №{body.Number} уже есть");
        var table = new TableRow(NewId("tbl"), body.Number, body.Zone, body.Capacity, body.PositionX, body.PositionY);
        _tables.Add(table);
        Note("hall.updated");
        return Reply.Ok(TableOf(table));
    }

    public Reply UpdateTable(string id, UpdateTableRequestDto body)
    {
        if (_tables.Find(t => t.Id == id) is not { } table) return Reply.NotFound("Стол");
        if (body.IsActive == false && CurrentOrder(id) is not null)
            return Reply.Fail(409, "TABLE_HAS_ORDER", $"На столе №{table.Number} открыт заказ — убрать стол нельзя");
        table.X = body.PositionX ?? table.X;
        table.Y = body.PositionY ?? table.Y;
        table.Active = body.IsActive ?? table.Active;
        Note("hall.updated", id);
        return Reply.Ok(TableOf(table));
    }

    public Reply TableOrder(string tableId)
        => _tables.Exists(t => t.Id == tableId)
            ? Reply.Ok(new OrderEnvelopeDto { Order = CurrentOrder(tableId)?.Order })
            : Reply.NotFound("Стол");

    // ── orders ──────────────────────────────────────────────────────────────

    private MenuResponseDto.MenuDish? Dish(string id) => _menu.Dishes.Find(d => d.Id == id);

    /// <summary>
    /// The cashier's full snapshot of the table's order. Lines built from server items keep those
    /// items (a larger quantity adds a new item, a smaller one trims from the last); new lines become
    /// new items; the waiter's items the cashier has not seen stay when MergeWaiterItems is set. An
    /// order already closed is answered as it is, unchanged.
    /// </summary>
    public Reply UpsertOrder(string tableId, UpsertTableOrderRequestDto body)
    {
        if (_tables.Find(t => t.Id == tableId && t.Active) is not { } table) return Reply.NotFound("Стол");
        if (body.Items.Find(i => Dish(i.DishId) is null) is { } unknown)
            return Reply.Fail(400, "DISH_NOT_FOUND", $"Блюда {unknown.DishId} нет в меню");
        OrderRow? row;
        if (body.OrderId is { Length: > 0 } orderId)
        {
            if ((row = _orders.Find(o => o.Order.Id == orderId)) is null) return Reply.NotFound("Заказ");
        }
        else
            row = _orders.Find(o => o.Order.ClientRequestId == body.ClientRequestId && body.ClientRequestId.Length > 0)
                  ?? CurrentOrder(tableId);
        if (row is { Order.ClosedOnServer: true }) return Reply.Ok(new OrderEnvelopeDto { Order = row.Order });
        var created = row is null;
        if (row is null)
        {
            if (body.Items.Count == 0) return Reply.Fail(400, "EMPTY_ORDER", "В заказе нет позиций");
            row = NewOrder(table, "cash", body.ClientRequestId);
            if (DateTimeOffset.TryParse(body.ClientCreatedAt, out var at)) row.Order = row.Order with { CreatedAt = at };
        }
        var items = Merge(row.Order.Items, body);
        row.Order = Priced(row.Order with
        {
            Items = items, Comment = body.Comment, ClientPhone = body.CustomerPhone, DeliveryAddress = body.DeliveryAddress,
            UpdatedAt = Now(),
        });
        Note(created ? "order.created" : "order.updated", row.TableId);
        return Reply.Ok(new OrderEnvelopeDto { Order = row.Order });
    }

    private OrderRow NewOrder(TableRow table, string source, string? clientRequestId)
    {
        var now = Now();
        var row = new OrderRow(table.Id, new OrderDto
        {
            Id = NewId("ord"), Number = ++_orderNumber, Status = "NEW", Source = source,
            TableNumber = table.Number.ToString(), Zone = table.Zone,
            ClientRequestId = clientRequestId is { Length: > 0 } ? clientRequestId : null,
            CreatedAt = now, UpdatedAt = now,
        });
        _orders.Add(row);
        return row;
    }

    private List<OrderItemDto> Merge(List<OrderItemDto> current, UpsertTableOrderRequestDto body)
    {
        var byId = current.ToDictionary(i => i.Id, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<OrderItemDto>();
        foreach (var line in body.Items)
        {
            var want = Math.Max(line.Quantity, 0);
            foreach (var id in line.ServerItemIds ?? [])
            {
                if (!byId.TryGetValue(id, out var item) || !seen.Add(id)) continue;
                var keep = Math.Min(item.Quantity, want);
                want -= keep;
                if (keep > 0) result.Add(item with { Quantity = keep, Total = item.Price * keep, Comment = line.Comment });
            }
            if (want > 0) result.Add(NewItem(Dish(line.DishId)!, want, line.Comment, line.Modifiers, null));
        }
        // A waiter's item the cashier brought down to zero goes; the others the cashier has not seen stay.
        var dropped = body.ItemChanges.Where(c => c.ToQty == 0).SelectMany(c => c.ServerItemIds ?? []).ToHashSet();
        if (body.MergeWaiterItems)
            result.AddRange(current.Where(i => i.WaiterBatchId is not null && !seen.Contains(i.Id) && !dropped.Contains(i.Id)));
        return result;
    }

    private OrderItemDto NewItem(MenuResponseDto.MenuDish dish, int quantity, string? comment,
        List<UpsertOrderModifierDto>? modifiers, string? waiterBatch)
    {
        var mods = (modifiers ?? []).Select(m =>
        {
            var known = m.Id is null ? null : dish.Modifiers.Find(x => x.Id == m.Id);
            return new OrderItemDto.ItemModifier { Id = m.Id, Name = known?.Name ?? m.Name, Price = known?.Price ?? m.Price };
        }).ToList();
        var price = dish.Price + mods.Sum(m => m.Price ?? 0m);
        return new OrderItemDto
        {
            Id = NewId("item"), DishId = dish.Id, Name = dish.Name, Quantity = quantity, Price = price, Total = price * quantity,
            Comment = comment, SectionName = dish.SectionName, WaiterBatchId = waiterBatch,
            Modifiers = mods.Count == 0 ? null : mods,
        };
    }

    private static OrderDto Priced(OrderDto order, int discountPercent = 0)
    {
        var subtotal = order.Items.Sum(i => i.Total);
        var discount = Math.Round(subtotal * discountPercent / 100m, 2);
        return order with { Subtotal = subtotal, Discount = discount, Total = subtotal - discount };
    }

    public Reply Orders(string? status, string? q, int limit, int offset)
    {
        IEnumerable<OrderDto> rows = _orders.Select(o => o.Order).OrderByDescending(o => o.CreatedAt);
        if (status is { Length: > 0 }) rows = rows.Where(o => string.Equals(o.Status, status, StringComparison.OrdinalIgnoreCase));
        if (q?.Trim() is { Length: > 0 } query)
        {
            var digits = new string(query.Where(char.IsDigit).ToArray());
            rows = rows.Where(o => o.Number.ToString().Contains(query, StringComparison.Ordinal)
                || digits.Length > 0 && o.ClientPhone is { } phone && new string(phone.Where(char.IsDigit).ToArray()).Contains(digits));
        }
        var all = rows.ToList();
        return Reply.Ok(new OrdersListResponseDto
        {
            Count = all.Count, Results = all.Skip(Math.Max(offset, 0)).Take(Math.Clamp(limit, 1, 500)).ToList(),
        });
    }

    public Reply Order(string id)
        => _orders.Find(o => o.Order.Id == id) is { } row ? Reply.Ok(row.Order) : Reply.NotFound("Заказ");

    public Reply CancelOrder(string id)
    {
        if (_orders.Find(o => o.Order.Id == id) is not { } row) return Reply.NotFound("Заказ");
        if (!Can("orders.cancel")) return Forbidden("отменять заказы");
        if (row.Order.IsPaid) return Reply.Fail(409, "ORDER_COMPLETED", $"Заказ №{row.Order.Number} уже оплачен — отменить его нельзя");
        if (row.Order.Status != "CANCELLED")
        {
            row.Order = row.Order with { Status = "CANCELLED", ClosedOnServer = true, UpdatedAt = Now() };
            Note("order.cancelled", row.TableId);
        }
        return Reply.Ok(new OrderEnvelopeDto { Order = row.Order });
    }

    public Reply MoveOrder(string id, MoveOrderRequestDto body)
    {
        if (_orders.Find(o => o.Order.Id == id) is not { } row) return Reply.NotFound("Заказ");
        if (_tables.Find(t => t.Id == body.TargetTableId && t.Active) is not { } target) return Reply.NotFound("Стол");
        if (!Can("orders.transfer")) return Forbidden("переносить заказы");
        if (row.Order.ClosedOnServer) return Reply.Fail(409, "ORDER_COMPLETED", $"Заказ №{row.Order.Number} уже закрыт");
        if (row.TableId == target.Id) return Reply.Ok(new OrderEnvelopeDto { Order = row.Order });
        if (CurrentOrder(target.Id) is not null) return Reply.Fail(409, "TABLE_OCCUPIED", $"Стол №{target.Number} занят");
        var from = row.TableId;
        row.TableId = target.Id;
        row.Order = row.Order with { TableNumber = target.Number.ToString(), Zone = target.Zone, UpdatedAt = Now() };
        Note("order.moved", from);
        Note("order.moved", target.Id);
        return Reply.Ok(new OrderEnvelopeDto { Order = row.Order });
    }

    // ── sync (payments taken offline) ───────────────────────────────────────

    /// <summary>Each operation once: a repeated operation id gets its first result.</summary>
    public Reply Sync(SyncRequestDto body)
    {
        var results = body.Operations.Select(op =>
        {
            if (_synced.TryGetValue(op.Id, out var first)) return first;
            var result = op.Kind == "pay" ? Pay(op)
                : Rejected(op.Id, "UNKNOWN_OPERATION", "Неизвестная операция: " + op.Kind);
            return _synced[op.Id] = result;
        }).ToList();
        return Reply.Ok(new SyncResponseDto { Results = results });
    }

    private static SyncResponseDto.SyncResult Rejected(string id, string code, string message)
        => new() { Id = id, Status = "rejected", Error = new BackendErrorDto { Code = code, Message = message } };

    private SyncResponseDto.SyncResult Pay(SyncRequestDto.SyncOperation op)
    {
        var pay = op.Body?.Deserialize<PayOrderRequestDto>(_json);
        if (pay is null) return Rejected(op.Id, "VALIDATION", "В операции нет оплаты");
        var orderId = op.Body!["order_id"]?.GetValue<string>();
        var localId = op.Body["order_client_request_id"]?.GetValue<string>();
        var row = _orders.Find(o => orderId is not null && o.Order.Id == orderId)
                  ?? _orders.Find(o => localId is not null && o.Order.ClientRequestId == localId);
        if (row is null) return Rejected(op.Id, "ORDER_NOT_FOUND", "Заказ не найден на сервере");
        return Charge(row, pay, op.CreatedAt) is { } error
            ? Rejected(op.Id, error.Code!, error.Message!)
            : new() { Id = op.Id, Status = "applied", Order = row.Order };
    }

    /// <summary>
    /// A table's order paid online, by the same rules as a payment from the queue. A repeat of a
    /// payment already taken (the same client_request_id) gets it again.
    /// </summary>
    public Reply PayTable(string tableId, PayOrderRequestDto pay)
    {
        var row = CurrentOrder(tableId)
                  ?? _orders.Find(o => o.TableId == tableId && pay.ClientRequestId is not null && o.PayKey == pay.ClientRequestId);
        if (row is null) return Reply.Fail(409, "ORDER_COMPLETED", "На столе нет открытого заказа");
        if (Charge(row, pay, Now()) is { } error)
            return Reply.Fail(error.Code is "VALIDATION" or "DISCOUNT_TOO_BIG" ? 400 : 409, error.Code!, error.Message!);
        return Reply.Ok(new TablePayResponseDto { OrderId = row.Order.Id, PaymentMethod = pay.PaymentMethod, ItemsTotal = pay.Amount, Order = row.Order });
    }

    /// <summary>
    /// A payment lands in the shift that was open when it was taken. The amount must match the
    /// order after the discount; the parts of a mixed payment must add up to it. Null: taken.
    /// </summary>
    private BackendErrorDto? Charge(OrderRow row, PayOrderRequestDto pay, DateTimeOffset at)
    {
        BackendErrorDto Error(string code, string message) => new() { Code = code, Message = message };
        if (row.Order.IsPaid)
            return row.PayKey == pay.ClientRequestId && pay.ClientRequestId is not null ? null
                : Error("ORDER_COMPLETED", $"Заказ №{row.Order.Number} уже оплачен");
        if (row.Order.Status == "CANCELLED") return Error("ORDER_CANCELLED", $"Заказ №{row.Order.Number} отменён");
        if (pay.DiscountPercent < 0 || pay.DiscountPercent > _seed.Establishment.MaxDiscountPercent)
            return Error("DISCOUNT_TOO_BIG", $"Скидка больше {_seed.Establishment.MaxDiscountPercent}% не разрешена");
        var priced = Priced(row.Order, pay.DiscountPercent);
        if (Math.Abs(priced.Total - pay.Amount) > 0.01m)
            return Error("ORDER_CHANGED", $"Заказ изменился: к оплате {priced.Total:0.00} ₽");
        (decimal Cash, decimal Card, decimal Transfer, decimal Qrcode)? parts = pay.PaymentMethod switch
        {
            "mixed" => (pay.Cash ?? 0, pay.Card ?? 0, pay.Transfer ?? 0, pay.Qrcode ?? 0),
            "cash" => (pay.Amount, 0m, 0m, 0m), "card" => (0m, pay.Amount, 0m, 0m),
            "transfer" => (0m, 0m, pay.Amount, 0m), "qrcode" => (0m, 0m, 0m, pay.Amount),
            _ => null,
        };
        if (parts is not { } p) return Error("VALIDATION", "Неизвестный способ оплаты: " + pay.PaymentMethod);
        if (Math.Abs(p.Cash + p.Card + p.Transfer + p.Qrcode - pay.Amount) > 0.01m)
            return Error("VALIDATION", "Части смешанной оплаты не сходятся с суммой");
        if (ShiftAt(at) is not { } shift) return Error("SHIFT_NOT_OPEN", "Смена не открыта — оплата не проведена");
        _payments.Add(new PaymentRow(row.Order.Id, shift.Id, pay.PaymentMethod, pay.Amount, p.Cash, p.Card, p.Transfer, p.Qrcode));
        var rows = new[] { ("cash", p.Cash), ("card", p.Card), ("transfer", p.Transfer), ("qrcode", p.Qrcode) }
            .Where(x => x.Item2 > 0).Select(x => new OrderPaymentDto { Method = x.Item1, Status = "paid", Amount = x.Item2 }).ToList();
        row.PayKey = pay.ClientRequestId;
        row.Fiscal = pay.Fiscal;
        row.Order = priced with
        {
            Status = "COMPLETED", IsPaid = true, ClosedOnServer = true, CompletedAt = at, UpdatedAt = Now(), Payments = rows,
        };
        Note("order.paid", row.TableId);
        return null;
    }

    // ── rows ────────────────────────────────────────────────────────────────

    private sealed class TableRow(string id, int number, string zone, int capacity, double x, double y)
    {
        public string Id { get; } = id;
        public int Number { get; } = number;
        public string Zone { get; } = zone;
        public int Capacity { get; } = capacity;
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
        public bool Active { get; set; } = true;
    }

    private sealed class OrderRow(string tableId, OrderDto order)
    {
        public string TableId { get; set; } = tableId;
        public OrderDto Order { get; set; } = order;
        public string? PayKey { get; set; }
        public FiscalPayDto? Fiscal { get; set; }
    }

    private sealed class ShiftRow(string id, int number, string cashier, DateTimeOffset openedAt, decimal openingCash)
    {
        public string Id { get; } = id;
        public int Number { get; } = number;
        public string CashierName { get; } = cashier;
        public DateTimeOffset OpenedAt { get; } = openedAt;
        public decimal OpeningCash { get; } = openingCash;
        public DateTimeOffset? ClosedAt { get; set; }
        public decimal? ClosingCash { get; set; }
    }

    private sealed record PaymentRow(string OrderId, string ShiftId, string Method, decimal Amount,
        decimal Cash, decimal Card, decimal Transfer, decimal Qrcode);

    /// <summary>Money that left the drawer or the account in a shift, in rubles.</summary>
    private sealed record MoneyMove(string ShiftId, string Kind, decimal Rubles)
    {
        public const string CashRefund = "cash_refund", CashPayout = "cash_payout",
            CashExpense = "cash_expense", TransferPayout = "transfer_payout";
    }
}
