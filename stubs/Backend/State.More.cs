// Stand-in for the cashier backend: menu and settings, the warehouse, the supplier store, the
// guest display, waiters' kitchen tickets and fiscal tasks and documents.
using System.Text.Json.Nodes;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Stubs.Backend;

public sealed partial class BackendState
{
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(2);
    private MenuResponseDto _menu;
    private MenuBoardDto _board;
    private readonly List<SupplyDto> _supplies = new();
    private readonly List<WriteOffItemDto> _writeOffs = new();
    private readonly List<StockItemDto> _stock;
    private readonly List<KassaExpenseDto> _expenses = new();
    private readonly List<PurchaseOrderDto> _purchases = new();
    private readonly Dictionary<string, CustomerDisplaySnapshotDto> _displays = new(StringComparer.Ordinal);
    private readonly List<Claimable<KitchenTicketDto>> _tickets = new();
    private readonly List<Claimable<FiscalTaskDto>> _tasks = new();
    private readonly Dictionary<string, FiscalDocumentRequestDto> _documents = new(StringComparer.Ordinal);

    // ── menu and settings ───────────────────────────────────────────────────

    public Reply Menu() => Reply.Ok(_menu);

    public Reply CreateSection(CreateMenuSectionRequestDto body)
    {
        var title = body.Title.Trim();
        if (title.Length == 0) return Reply.Fail(400, "VALIDATION", "Укажите название раздела");
        if (_menu.Sections.Exists(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase)))
            return Reply.Fail(409, "SECTION_EXISTS", $"Раздел «{title}» уже есть");
        var section = new MenuSectionDto { Id = NewId("sec"), Title = title, IsCustom = true };
        _menu = _menu with { Sections = [.. _menu.Sections, section] };
        return Reply.Ok(section);
    }

    public Reply PaymentSettings() => Reply.Ok(_seed.PaymentSettings);

    public Reply DeviceConfig()
        => Reply.Ok(_seed.DeviceConfig with { MenuBoard = _board, Acquiring = _seed.PaymentSettings.Acquiring });

    public Reply MenuBoard() => Reply.Ok(_board);

    public Reply SaveMenuBoard(UpdateMenuBoardRequestDto body)
    {
        if (body.RotateSec is < 3 or > 600) return Reply.Fail(400, "VALIDATION", "Смена слайдов — от 3 до 600 секунд");
        if (body.CategoryIds.Find(id => !_menu.Categories.Exists(c => c.Id == id)) is { } unknown)
            return Reply.Fail(400, "VALIDATION", $"Категории {unknown} нет в меню");
        _board = _board with
        {
            Enabled = body.Enabled, Title = body.Title.Trim(), ShowPhotos = body.ShowPhotos, ShowPrices = body.ShowPrices,
            RotateSec = body.RotateSec, CategoryIds = body.CategoryIds.ToList(),
        };
        return Reply.Ok(_board);
    }

    // ── warehouse ───────────────────────────────────────────────────────────

    public Reply Supplies() => Reply.Ok(_supplies.OrderByDescending(s => s.CreatedAt).ToList());

    public Reply StockItems() => Reply.Ok(_stock);

    public Reply CreateSupply(CreateSupplyRequestDto body)
    {
        var lines = body.Items.Select(i => new SupplyLine(i.StockItemId, i.Name, i.Unit, i.PackLabel, i.PackSize, i.Quantity, i.CostPerUnit));
        return AddSupply(body.SupplierName, body.Comment, body.PaymentSource, body.AllowNegativeCash == true, lines.ToList(), out _);
    }

    private sealed record SupplyLine(string? StockItemId, string? Name, string? Unit, string? PackLabel, double? PackSize,
        double Quantity, long CostPerUnit);

    /// <summary>
    /// A supply puts its lines on the stock (a new name makes a new stock item) and, paid from the
    /// till, takes its cost from the open shift's cash or transfers.
    /// </summary>
    private Reply AddSupply(string? supplier, string? comment, string source, bool allowNegative, List<SupplyLine> lines, out SupplyDto? supply)
    {
        supply = null;
        if (lines.Count == 0) return Reply.Fail(400, "VALIDATION", "В поставке нет позиций");
        if (source is not ("KASSA_CASH" or "KASSA_TRANSFER" or "EXTERNAL" or "NONE"))
            return Reply.Fail(400, "VALIDATION", "Неизвестный источник оплаты: " + source);
        if (lines.Find(l => l.Quantity <= 0 || l.CostPerUnit < 0) is not null)
            return Reply.Fail(400, "VALIDATION", "Количество должно быть больше нуля, цена — не меньше нуля");
        var stock = new List<(int Index, StockItemDto Item, SupplyLine Line)>();
        foreach (var line in lines)
        {
            var index = line.StockItemId is { Length: > 0 } id ? _stock.FindIndex(s => s.Id == id)
                : _stock.FindIndex(s => string.Equals(s.Name, line.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0 && line.StockItemId is { Length: > 0 }) return Reply.NotFound("Позиция склада");
            if (index < 0 && (line.Name is not { Length: > 0 } || line.Unit is not { Length: > 0 }))
                return Reply.Fail(400, "VALIDATION", "У новой позиции нужны название и единица");
            var item = index >= 0 ? _stock[index]
                : new StockItemDto { Id = NewId("stk"), Name = line.Name!.Trim(), Unit = line.Unit!, PackLabel = line.PackLabel, PackSize = line.PackSize };
            stock.Add((index, item, line));
        }
        var total = stock.Sum(s => (long)Math.Round(s.Line.Quantity * s.Line.CostPerUnit));
        if (source is "KASSA_CASH" && CashCheck(total, allowNegative) is { } refused) return refused;
        if (source is "KASSA_TRANSFER" && OpenShift is null)
            return Reply.Fail(409, "SHIFT_NOT_OPEN", "Смена не открыта — оплатить из кассы нельзя");
        foreach (var (index, item, line) in stock)
        {
            var updated = item with { Quantity = item.Quantity + line.Quantity, CostPerUnit = line.CostPerUnit };
            if (index >= 0) _stock[index] = updated;
            else _stock.Add(updated);
        }
        Move(source == "KASSA_CASH" ? MoneyMove.CashPayout : MoneyMove.TransferPayout, source.StartsWith("KASSA_") ? total : 0);
        supply = new SupplyDto
        {
            Id = NewId("sup"), SupplierName = supplier, PaymentSource = source, Comment = comment, TotalCost = total,
            PaidAmount = source == "NONE" ? 0 : total, ItemsCount = stock.Count, CreatedAt = Now(),
            Items = stock.Select(s => new SupplyItemDto
            {
                Name = s.Item.Name, Unit = s.Item.Unit, Quantity = s.Line.Quantity, CostPerUnit = s.Line.CostPerUnit,
                LineTotal = (long)Math.Round(s.Line.Quantity * s.Line.CostPerUnit), PackLabel = s.Line.PackLabel ?? s.Item.PackLabel,
                PackSize = s.Line.PackSize ?? s.Item.PackSize,
            }).ToList(),
        };
        _supplies.Add(supply);
        return Reply.Ok(supply);
    }

    public Reply WriteOffs() => Reply.Ok(new WriteOffListDto
    {
        Items = _writeOffs.OrderByDescending(w => w.CreatedAt).ToList(), TotalCost = _writeOffs.Sum(w => w.TotalCost),
    });

    public Reply WriteOff(Device device, CreateWriteOffRequestDto body)
    {
        if (body.Items.Count == 0) return Reply.Fail(400, "VALIDATION", "Нечего списывать");
        foreach (var line in body.Items)
        {
            var item = _stock.Find(s => s.Id == line.StockItemId);
            if (item is null) return Reply.NotFound("Позиция склада");
            if (line.Quantity <= 0 || line.Quantity > item.Quantity + 1e-9)
                return Reply.Fail(409, "STOCK_NOT_ENOUGH", $"На складе {item.Quantity:0.###} {item.Unit} «{item.Name}» — столько не списать");
        }
        foreach (var line in body.Items)
        {
            var index = _stock.FindIndex(s => s.Id == line.StockItemId);
            var item = _stock[index];
            _stock[index] = item with { Quantity = item.Quantity - line.Quantity };
            _writeOffs.Add(new WriteOffItemDto
            {
                Id = NewId("wo"), StockItem = new WriteOffStockRef { Id = item.Id, Name = item.Name, Unit = item.Unit },
                Quantity = line.Quantity, Reason = body.Reason, ReasonLabel = ReasonLabel(body.Reason), Comment = body.Comment,
                ActorName = device.Name, CreatedAt = Now(), TotalCost = (long)Math.Round(line.Quantity * item.CostPerUnit),
            });
        }
        return WriteOffs();
    }

    private static string ReasonLabel(string reason) => reason.ToLowerInvariant() switch
    {
        "spoilage" => "Порча", "expired" => "Истёк срок", "breakage" => "Бой", "staff" => "Питание персонала",
        "tasting" => "Дегустация", "loss" => "Недостача", _ => reason,
    };

    public Reply Expenses() => Reply.Ok(new KassaExpenseListDto
    {
        Items = _expenses.OrderByDescending(e => e.CreatedAt).ToList(), Total = _expenses.Sum(e => e.Amount),
    });

    public Reply ExpenseCategories() => Reply.Ok(_seed.ExpenseCategories);

    public Reply CreateExpense(CreateKassaExpenseRequestDto body)
    {
        if (_seed.DeviceConfig.KassaExpenses != true || !Can("expenses.edit")) return Forbidden("проводить расходы из кассы");
        if (body.Name.Trim().Length == 0 || body.Amount <= 0)
            return Reply.Fail(400, "VALIDATION", "Укажите, на что расход, и сумму больше нуля");
        ExpenseCategoryDto? category = null;
        if (body.CategoryId is { Length: > 0 } id && (category = _seed.ExpenseCategories.Find(c => c.Id == id)) is null)
            return Reply.NotFound("Категория расхода");
        if (CashCheck(body.Amount, body.AllowNegativeCash == true) is { } refused) return refused;
        Move(MoneyMove.CashExpense, body.Amount);
        var expense = new KassaExpenseDto { Id = NewId("exp"), Amount = body.Amount, Category = category, Comment = body.Name.Trim(), CreatedAt = Now() };
        _expenses.Add(expense);
        return Reply.Ok(expense);
    }

    // ── supplier store ──────────────────────────────────────────────────────

    private StoreSupplierDto SupplierOf(Seed.SupplierSeed s) => new()
    {
        Id = s.Profile.Id, Name = s.Profile.Name, LogoUrl = s.Profile.LogoUrl, City = s.Profile.City,
        ProductsCount = s.Categories.Sum(c => c.Products.Count), MinOrderAmount = s.Profile.MinOrderAmount, Tags = s.Tags,
    };

    public Reply Suppliers() => Reply.Ok(new StoreSuppliersResponseDto { Results = _seed.Suppliers.Select(SupplierOf).ToList() });

    public Reply Catalog(string id)
        => _seed.Suppliers.Find(s => s.Profile.Id == id) is { } s
            ? Reply.Ok(new StoreSupplierDetailDto { Supplier = s.Profile, Categories = s.Categories })
            : Reply.NotFound("Поставщик");

    public Reply PurchaseOrders() => Reply.Ok(new PurchaseOrdersResponseDto { Results = _purchases.OrderByDescending(p => p.CreatedAt).ToList() });

    public Reply CreatePurchase(CreatePurchaseOrderRequestDto body)
    {
        if (_seed.Suppliers.Find(s => s.Profile.Id == body.SupplierId) is not { } supplier) return Reply.NotFound("Поставщик");
        if (body.Items.Count == 0 || body.Items.Exists(i => i.Quantity <= 0))
            return Reply.Fail(400, "VALIDATION", "В заказе нет товаров или количество не больше нуля");
        var products = supplier.Categories.SelectMany(c => c.Products).ToList();
        var items = new List<PurchaseOrderItemDto>();
        foreach (var line in body.Items)
        {
            if (products.Find(p => p.Id == line.ProductId) is not { } product) return Reply.NotFound("Товар");
            items.Add(new PurchaseOrderItemDto
            {
                Name = product.Name, Unit = product.Unit, Quantity = line.Quantity, Price = product.Price,
                LineTotal = (long)Math.Round(line.Quantity * product.Price),
            });
        }
        var total = items.Sum(i => i.LineTotal);
        if (supplier.Profile.MinOrderAmount is { } min && total < min)
            return Reply.Fail(400, "MIN_ORDER_AMOUNT", $"Минимальный заказ у поставщика «{supplier.Profile.Name}» — {min / 100m:0.##} ₽");
        var order = new PurchaseOrderDto
        {
            Id = NewId("po"), Status = "NEW", Supplier = SupplierOf(supplier), CreatedAt = Now(), Items = items, TotalCost = total,
            PaymentTerms = supplier.Profile.PaymentTerms, ContactPhone = body.ContactPhone, DeliveryAddress = body.DeliveryAddress,
            Comment = body.Comment,
        };
        _purchases.Add(order);
        return Reply.Ok(order);
    }

    /// <summary>Accepting a shipped order makes a supply of its lines; it is paid as the cashier chose.</summary>
    public Reply ReceivePurchase(string id, ReceivePurchaseOrderRequestDto body)
    {
        var index = _purchases.FindIndex(p => p.Id == id);
        if (index < 0) return Reply.NotFound("Заказ поставщику");
        var order = _purchases[index];
        if (order.SupplyId is not null) return Reply.Fail(409, "ALREADY_RECEIVED", "Заказ уже принят на склад");
        if (order.Status is not ("SHIPPED" or "DELIVERED"))
            return Reply.Fail(409, "NOT_SHIPPED", "Поставщик ещё не отгрузил заказ");
        var lines = order.Items.Select(i => new SupplyLine(null, i.Name, i.Unit ?? "шт", null, null, (double)i.Quantity, i.Price)).ToList();
        var reply = AddSupply(order.Supplier?.Name, order.Comment, body.PaymentSource, body.AllowNegativeCash == true, lines, out var supply);
        if (supply is null) return reply;
        _purchases[index] = order with { Status = "DELIVERED", SupplyId = supply.Id };
        return Reply.Ok(_purchases[index]);
    }

    public Reply CancelPurchase(string id) => SetPurchaseStatus(id, "NEW", "CANCELLED", "Заказ уже в работе у поставщика — отменить его нельзя");

    /// <summary>The supplier's part: the order is confirmed and shipped.</summary>
    public Reply ShipPurchase(string id) => SetPurchaseStatus(id, "NEW", "SHIPPED", "Заказ уже не новый");

    private Reply SetPurchaseStatus(string id, string from, string to, string refusal)
    {
        var index = _purchases.FindIndex(p => p.Id == id);
        if (index < 0) return Reply.NotFound("Заказ поставщику");
        if (_purchases[index].Status != from && _purchases[index].Status != to) return Reply.Fail(409, "WRONG_STATUS", refusal);
        _purchases[index] = _purchases[index] with { Status = to };
        return Reply.Ok(_purchases[index]);
    }

    // ── guest display ───────────────────────────────────────────────────────

    public Reply PublishDisplay(Device device, PublishDisplayStateRequestDto body)
    {
        var source = body.Source is { Length: > 0 } s ? s : device.Id;
        var snapshot = new CustomerDisplaySnapshotDto { Source = source, SourceName = body.SourceName, State = body.State, UpdatedAt = Now() };
        _displays[source] = snapshot;
        return Reply.Ok(snapshot);
    }

    public Reply DisplaySources() => Reply.Ok(new CustomerDisplaySourcesResponseDto
    {
        Results = _displays.Values.OrderByDescending(d => d.UpdatedAt)
            .Select(d => new CustomerDisplaySourcesResponseDto.DisplaySource { Source = d.Source, SourceName = d.SourceName, UpdatedAt = d.UpdatedAt })
            .ToList(),
    });

    public Reply DisplaySnapshot(string source)
        => Reply.Ok(_displays.GetValueOrDefault(source) ?? new CustomerDisplaySnapshotDto { Source = source });

    // ── kitchen tickets ─────────────────────────────────────────────────────

    /// <summary>A task some device may take for a while (a lease); done once acknowledged.</summary>
    private sealed class Claimable<T>(string id, T item)
    {
        public string Id { get; } = id;
        public T Item { get; } = item;
        public string? Owner { get; set; }
        public DateTimeOffset Until { get; set; }
        public bool Done { get; set; }
        public bool FreeFor(Device d, DateTimeOffset now) => !Done && (Owner is null || Owner == d.Id || Until <= now);
    }

    private List<string> Claim<T>(List<Claimable<T>> all, Device device, IEnumerable<string> ids)
    {
        var now = Now();
        var claimed = new List<string>();
        foreach (var id in ids.Distinct())
            if (all.Find(c => c.Id == id) is { } c && c.FreeFor(device, now))
            {
                (c.Owner, c.Until) = (device.Id, now + Lease);
                claimed.Add(id);
            }
        return claimed;
    }

    /// <summary>Back to the queue. A fiscal task released with burn (an attempt spent) stays open too:
    /// the till may take it again, e.g. after adding cash for a refund.</summary>
    private List<string> Release<T>(List<Claimable<T>> all, Device device, IEnumerable<string> ids)
    {
        var released = all.Where(c => ids.Contains(c.Id) && !c.Done && c.Owner == device.Id).ToList();
        foreach (var c in released) c.Owner = null;
        return released.Select(c => c.Id).ToList();
    }

    private List<KitchenTicketDto> PendingTickets(Device device)
        => _tickets.Where(t => t.FreeFor(device, Now())).Select(t => t.Item).ToList();

    public Reply Tickets(Device device) => Reply.Ok(new KitchenTicketsResponseDto { Results = PendingTickets(device) });

    public Reply ClaimTickets(Device device, ClaimKitchenTicketsRequestDto body)
    {
        var claimed = Claim(_tickets, device, body.Ids);
        return Reply.Ok(new ClaimKitchenTicketsResponseDto
        {
            Claimed = claimed, Tickets = _tickets.Where(t => claimed.Contains(t.Id)).Select(t => t.Item).ToList(),
        });
    }

    public Reply AckTickets(Device device, KitchenTicketIdsRequestDto body)
    {
        foreach (var t in _tickets.Where(t => body.Ids.Contains(t.Id) && (t.Owner is null || t.Owner == device.Id)))
            t.Done = true;
        return Tickets(device);
    }

    public Reply ReleaseTickets(Device device, KitchenTicketIdsRequestDto body)
    {
        Release(_tickets, device, body.Ids);
        return Tickets(device);
    }

    /// <summary>
    /// The waiter's part: dishes added to the table's order as one batch, and a ticket for the
    /// till to print (a kitchen ticket of the batch, or a pre-check of the whole order).
    /// </summary>
    public Reply WaiterTicket(string tableId, WaiterTicketRequest body)
    {
        if (_tables.Find(t => t.Id == tableId && t.Active) is not { } table) return Reply.NotFound("Стол");
        if (body.Kind is not ("kitchen" or "precheck")) return Reply.Fail(400, "VALIDATION", "Вид листа — kitchen или precheck");
        if (body.Items.Find(i => Dish(i.DishId) is null || i.Quantity <= 0) is { } bad)
            return Reply.Fail(400, "VALIDATION", $"Блюда {bad.DishId} нет в меню или количество не больше нуля");
        var row = CurrentOrder(tableId);
        if (row is null && body.Items.Count == 0) return Reply.Fail(400, "EMPTY_ORDER", "На столе нет заказа");
        var created = row is null;
        row ??= NewOrder(table, "waiter", null);
        var batch = NewId("batch");
        var added = body.Items.Select(i => NewItem(Dish(i.DishId)!, i.Quantity, i.Comment, i.Modifiers, batch)).ToList();
        row.Order = Priced(row.Order with { Items = [.. row.Order.Items, .. added], UpdatedAt = Now() });
        var ticket = new KitchenTicketDto
        {
            Id = NewId("kt"), Kind = body.Kind, WaiterName = body.WaiterName, CreatedAt = Now(),
            Order = body.Kind == "kitchen" ? row.Order with { Items = added } : row.Order,
        };
        _tickets.Add(new Claimable<KitchenTicketDto>(ticket.Id, ticket));
        if (added.Count > 0) Note(created ? "order.created" : "order.updated", tableId, "waiter");
        Publish(new KitchenTicketsFrameDto { Type = "tickets", TableId = tableId, Source = "waiter", Tickets = [ticket] });
        return Reply.Ok(ticket);
    }

    /// <summary>
    /// The guest's part: the table's open order paid in the app. The order stays on its table,
    /// paid, until the till closes it.
    /// </summary>
    public Reply AppPayment(string tableId)
    {
        if (CurrentOrder(tableId) is not { } row) return Reply.NotFound("Заказ стола");
        row.Order = row.Order with
        {
            IsPaid = true, PaidFromApp = true, UpdatedAt = Now(),
            Payments = [new OrderPaymentDto { Method = "card", Status = "paid", Amount = row.Order.Total }],
        };
        Note("order.paid", tableId, "app");
        return Reply.Ok(row.Order);
    }

    // ── fiscal ──────────────────────────────────────────────────────────────

    public Reply FiscalTasks(Device device)
        => Reply.Ok(new FiscalTasksResponseDto { Results = _tasks.Where(t => t.FreeFor(device, Now())).Select(t => t.Item).ToList() });

    public Reply ClaimFiscalTasks(Device device, FiscalTaskIdsRequestDto body)
    {
        if (body.Ids.Count is 0 or > 200) return Reply.Fail(422, "VALIDATION", "ids: от 1 до 200");
        var claimed = Claim(_tasks, device, body.Ids);
        return Reply.Ok(new FiscalTaskClaimResponseDto
        {
            Claimed = claimed, Tasks = _tasks.Where(t => claimed.Contains(t.Id)).Select(t => t.Item).ToList(),
        });
    }

    public Reply ReleaseFiscalTasks(Device device, FiscalTaskReleaseRequestDto body)
    {
        if (body.Ids.Count is 0 or > 200 || body.Problem is { Length: > 300 })
            return Reply.Fail(422, "VALIDATION", "ids: от 1 до 200, problem — не длиннее 300 символов");
        var released = Release(_tasks, device, body.Ids);
        return Reply.Ok(new FiscalTaskReleaseResponseDto
        {
            ReleasedCount = released.Count, ReleasedIds = released,
            Message = released.Count == 0 ? "Задания уже не принадлежат этому устройству" : null,
        });
    }

    /// <summary>
    /// A journal document, kept by its ExternalId (a repeat is not created twice). A refund closes
    /// its task, cancels the task's order with its payments refunded and, with cash, counts as a cash
    /// refund of the shift. A cash removal is only kept: the till makes one for a supply, expense or
    /// purchase paid from the drawer, which counts already.
    /// </summary>
    public Reply FiscalDocument(FiscalDocumentRequestDto body)
    {
        if (body.ExternalId.Length == 0 || body.Kind.Length == 0) return Reply.Fail(400, "VALIDATION", "Нужны externalId и kind");
        if (_documents.ContainsKey(body.ExternalId)) return Reply.Ok(new FiscalDocumentAckDto { Created = false, Id = body.ExternalId });
        _documents[body.ExternalId] = body;
        if (body.Kind == "REFUND")
        {
            foreach (var task in _tasks.Where(t => t.Item.ExternalId == body.ExternalId))
            {
                task.Done = true;
                if (_orders.Find(o => o.Order.Id == task.Item.Order?.Id) is not { } row) continue;
                row.Order = row.Order with
                {
                    Status = "CANCELLED", IsPaid = false, ClosedOnServer = true, UpdatedAt = Now(),
                    Payments = row.Order.Payments?.Select(p => p with { Status = "refunded" }).ToList(),
                };
                Note("order.cancelled", row.TableId);
            }
            Move(MoneyMove.CashRefund, body.Cash ?? 0);
        }
        return Reply.Ok(new FiscalDocumentAckDto { Created = true, Id = body.ExternalId });
    }

    /// <summary>
    /// The administrator's part: a refund of a paid order, as a task for the till's fiscal register.
    /// The body is the receipt document, REVERT_INCOME, split as the order was paid.
    /// </summary>
    public Reply RequestRefund(string orderId)
    {
        if (_orders.Find(o => o.Order.Id == orderId) is not { } row) return Reply.NotFound("Заказ");
        if (!row.Order.IsPaid) return Reply.Fail(409, "NOT_PAID", $"Заказ №{row.Order.Number} не оплачен — возвращать нечего");
        if (_tasks.Exists(t => t.Item.Order?.Id == orderId)) return Reply.Fail(409, "REFUND_EXISTS", "Возврат по заказу уже заведён");
        var fiscal = _seed.DeviceConfig.Fiscal ?? new FiscalConfigDto();
        var amount = (long)Math.Round(row.Order.Total * 100m);
        var cash = (long)Math.Round((row.Order.Payments ?? []).Where(p => p.Method == "cash").Sum(p => p.Amount) * 100m);
        var externalId = Guid.NewGuid().ToString();
        var products = new JsonArray();
        var left = amount;
        var subtotal = Math.Max(row.Order.Subtotal, 0.01m);
        for (var i = 0; i < row.Order.Items.Count; i++)
        {
            var item = row.Order.Items[i];
            var dish = item.DishId is null ? null : Dish(item.DishId);
            var sum = i == row.Order.Items.Count - 1 ? left : (long)Math.Round(item.Total / subtotal * amount);
            left -= sum;
            var whole = sum % item.Quantity == 0;
            products.Add(new JsonObject
            {
                ["name"] = whole ? item.Name : $"{item.Name} ×{item.Quantity}", ["price"] = whole ? sum / item.Quantity : sum,
                ["quantity"] = whole ? item.Quantity : 1, ["commodity"] = dish?.Commodity ?? fiscal.DefaultCommodity,
                ["vatCode"] = dish?.VatCode ?? fiscal.DefaultVatCode, ["sum"] = sum,
            });
        }
        var task = new FiscalTaskDto
        {
            Id = NewId("ft"), Kind = "REFUND", ExternalId = externalId, Amount = amount,
            Body = new JsonObject
            {
                ["formCode"] = "RECEIPT", ["externalId"] = externalId, ["shouldPrintSlip"] = true,
                ["operationType"] = "REVERT_INCOME", ["taxType"] = fiscal.TaxType, ["products"] = products,
                ["receiptSum"] = amount, ["receiptCash"] = cash, ["receiptNonCash"] = amount - cash,
            },
            Receipt = new FiscalTaskDto.ReceiptInfo
            {
                ExternalId = row.Fiscal?.ExternalId, FdNumber = row.Fiscal?.FdNumber, PrintedAt = row.Fiscal?.PrintedAt,
            },
            Order = new FiscalTaskDto.OrderInfo
            {
                Id = row.Order.Id, Number = row.Order.Number,
                Place = row.Order.Zone == "takeaway" ? "Вынос" : "Стол " + row.Order.TableNumber,
            },
            Payments = (row.Order.Payments ?? []).Select(p => new FiscalTaskDto.PaymentInfo { Method = p.Method, Amount = (long)Math.Round(p.Amount * 100m) }).ToList(),
            RequestedBy = "Администратор", RequestedAt = Now().ToString("o"),
        };
        _tasks.Add(new Claimable<FiscalTaskDto>(task.Id, task));
        Note("fiscal.tasks", row.TableId, "admin");
        return Reply.Ok(task);
    }
}

/// <summary>The waiter's request (a stand-in route): dishes for the table and the kind of sheet to print.</summary>
public sealed record WaiterTicketRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("kind")]        public string Kind { get; init; } = "kitchen";
    [System.Text.Json.Serialization.JsonPropertyName("waiter_name")] public string? WaiterName { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("items")]       public List<UpsertTableOrderItemDto> Items { get; init; } = new();
}
