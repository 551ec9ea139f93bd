using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Как чек уходит на бумагу. Каждый принтер печатает только свои разделы, со своего
/// адреса.
/// </summary>
public sealed class PrintService
{
    private readonly PrinterProfileStore _printers;
    private readonly Func<ReceiptContext> _context;
    private readonly PrintedItems _printed;
    private const int PaidJournalLimit = 64;
    private readonly Queue<string> _paidOrders = new(PaidJournalLimit);

    private readonly System.Threading.Lock _paidGate = new();
    /// <summary>
    /// The menu arrives after construction, possibly from another thread. Volatile makes every
    /// dispatch read the latest delegate, which is null until UseMenu is called.
    /// </summary>
    private volatile Func<string, Dish?>? _dishById;
    internal const string DrawerJobTitle = "Денежный ящик";

    public PrintService(PrinterProfileStore printers, Func<ReceiptContext> context,
                        PrintQueue? queue = null, string? printedPath = null)
    {
        _printers = printers;
        _context = context;
        // Without a supplied queue, the service creates its own.
        Queue = queue ?? new PrintQueue();
        _printed = new PrintedItems(printedPath);
    }

    /// <summary>Дождаться записи журнала напечатанного. На выходе из программы.</summary>
    public void FlushState() => _printed.Flush();
    public PrinterProfileStore Printers => _printers;

    /// <summary>
    /// Меню — не при создании: оно приходит позже, а скидки на печати считаются уже от
    /// него. Без этого строка ушла бы на бумагу полной ценой.
    /// </summary>
    public void UseMenu(Func<string, Dish?> dishById) => _dishById = dishById;

    /// <summary>Очередь каждого принтера и её журнал.</summary>
    public PrintQueue Queue { get; }

    /// <summary>Заведение и сеть на момент печати — текущие, а не те, что были при запуске.</summary>
    public ReceiptContext Context() => _context();

    /// <summary>Заказ сохранён на сервере: новые позиции уходят на принтеры добавления.</summary>
    public void AfterOrderUpsert(OrderDto dto, string localOrderId)
    {
        // Журнал напечатанного переходит с локального ключа на серверный до печати.
        _printed.RekeyOrder(localOrderId, dto.Id);

        // The rekey runs before this check. The print history follows the server id even when no
        // printer prints on add.
        if (!HasPrinters(PrintTrigger.OnAdd)) return;
        Dispatch(ReceiptOrders.FromServer(dto), PrintTrigger.OnAdd);
    }

    /// <summary>Заказ, добавленный без связи с сервером.</summary>
    public void OfflineOrderAdded(ReceiptOrder order)
    {
        // An order with no lines is not sent to the kitchen, and its history is left as is.
        if (order.Items.Count == 0) return; // кассир все позиции убрал — печатать пустой заказ на кухню не надо

        if (!HasPrinters(PrintTrigger.OnAdd)) return;

        // Сервера нет — нечего дожидаться.
        Dispatch(order, PrintTrigger.OnAdd);
    }

    // ------------------------------------------------------------- оплата

    /// <summary>
    /// Заказ закрылся. Чек уходит всем активным принтерам чеков с адресом.
    /// <para>
    /// <c>fiscal</c> — обстоятельства продажи: при них чек покупателю печатает
    /// фискальный регистратор, а ящик открывается по её признаку.
    /// </para>
    /// </summary>
    public void AfterPayment(OrderDto dto, PaymentMethod method, FiscalPrint? fiscal = null)
        => DispatchPayment(ReceiptOrders.FromServer(dto), method, fiscal: fiscal);

    /// <summary>То же без сервера — по локальному заказу.</summary>
    public void AfterPayment(ReceiptOrder order, PaymentMethod method,
                             FiscalPrint? fiscal = null)
    {
        // An empty local order prints nothing and is not recorded in the paid journal.
        if (order.Items.Count == 0) return;
        DispatchPayment(order, method, fiscal: fiscal);
    }

    /// <summary>
    /// Денежный ящик — без чека и без билета: одна команда в очередь каждого принтера
    /// с ящиком. Возвращает число принтеров, которым она ушла.
    /// </summary>
    public int KickDrawer(string key)
    {
        // Only activity, address and the drawer role count here. Print triggers are ignored, and a
        // count of zero means nothing was queued.
        var targets = DrawerTargets(_printers.Profiles.Where(p => p.IsActive && p.HasAddress));
        KickDrawers(targets, key);
        return targets.Count;
    }

    // --------------------------------------------------------------- отмена

    /// <summary>
    /// Заказ снимается: принтеры получают отмену по его позициям, после чего журнал
    /// напечатанного по заказу забывается.
    /// </summary>
    public void BeforeCancel(ReceiptOrder order)
    {
        // An empty order still has its history forgotten.
        if (order.Items.Count == 0 || !HasPrinters(PrintTrigger.OnCancel))
        {
            ForgetOrder(order.Id);
            return;
        }
        // A cancel reaches every non-manual active printer with an address that prints on add or
        // on payment. The history is forgotten in both branches.
        Dispatch(order, PrintTrigger.OnCancel);
        ForgetOrder(order.Id);
    }

    /// <summary>
    /// Позиции, пришедшие от официанта, отмечаются на принтерах добавления как уже
    /// напечатанные.
    /// </summary>
    public void NoteWaiterItems(OrderDto dto)
    {
        // Orders without a waiter batch are left alone and never converted.
        if (!dto.Items.Any(item => item.WaiterBatchId != null)) return;

        var order = ReceiptOrders.FromServer(dto);
        foreach (var profile in AddTargets(_printers.Profiles))
            _printed.MarkOnce(profile.Id, order.Id,
                order.Items.Where(item => item.FromWaiter && profile.HandlesSection(item.SectionName)).ToList());
    }

    /// <summary>
    /// Объединение заказов: журнал напечатанного переезжает с закрытого заказа на
    /// оставшийся, чтобы его позиции не печатались заново.
    /// </summary>
    public void CarryPrinted(string fromOrderId, ReceiptOrder closed, ReceiptOrder kept)
        => _printed.Carry(fromOrderId, kept.Id,
                          QuantityByKey(closed.Items), QuantityByKey(kept.Items));

    /// <summary>
    /// Lines sharing a DeltaKey are summed. For example, "A"×2 and "A"×1 give A=3. Keys are
    /// compared ordinally.
    /// </summary>
    private static Dictionary<string, int> QuantityByKey(IReadOnlyList<ReceiptItem> items)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
            map[item.DeltaKey] = map.GetValueOrDefault(item.DeltaKey) + item.Quantity;
        return map;
    }

    /// <summary>Удалённый заказ: его журнал напечатанного уходит с ним.</summary>
    public void ForgetOrder(string orderId) => _printed.ForgetOrder(orderId);

    /// <summary>
    /// Заказ получил новый ключ: журнал напечатанного переносится под него — иначе
    /// следующая печать повторила бы уже напечатанное.
    /// </summary>
    public void RekeyOrder(string oldId, string newId) => _printed.RekeyOrder(oldId, newId);

    // --------------------------------------------------------------- правила

    /// <summary>Есть ли активный принтер с адресом, печатающий по этому триггеру.</summary>
    public bool HasPrinters(PrintTrigger trigger)
        => Printers.Profiles.Any(p => p.IsActive && p.HasAddress && Matches(p, trigger));

    /// <summary>Задания по принтерам: каждому — позиции его разделов.</summary>
    private List<PrintJob> Plan(ReceiptOrder order, PrintTrigger trigger,
                                IReadOnlySet<string>? except = null, bool receiptOnFr = false)
    {
        var jobs = new List<PrintJob>();
        foreach (var profile in _printers.Profiles)
        {
            // Manual-print printers never match a trigger, so automatic jobs never reach them.
            if (!profile.IsActive || !profile.HasAddress || !Matches(profile, trigger)) continue;
            // Excluded printers are skipped before any history is marked, so their journal stays
            // untouched.
            if (except is not null && except.Contains(profile.Id)) continue;
            // При фискальной продаже чек покупателю печатает регистратор.
            if (SkipsGuestReceipt(profile, receiptOnFr)) continue;

            var items = order.Items
                .Where(item => profile.HandlesSection(item.SectionName)).ToList();
            // A printer with no lines in its sections gets no job and claims nothing.
            if (items.Count == 0) continue;

            // Payment and cancel ignore the print history and send every line of the printer's
            // sections, so they never claim anything.
            if (trigger != PrintTrigger.OnAdd)
            {
                // Чек и отмена — по всем позициям разделов принтера.
                jobs.Add(new PrintJob(profile, items));
                continue;
            }

            // Позиции официанта считаются напечатанными; на бумагу уходит только то,
            // что ещё не печаталось.
            _printed.MarkOnce(profile.Id, order.Id,
                              items.Where(item => item.FromWaiter).ToList());
            // MarkOnce comes first so waiter lines already count as printed. Claim then returns
            // only the lines this printer has not had for this order. If nothing is fresh, the
            // printer gets no job.
            var fresh = _printed.Claim(profile.Id, order.Id, items);
            if (fresh.Count > 0) jobs.Add(new PrintJob(profile, fresh));
        }
        return jobs;
    }

    /// <param name="own">Задание подано этой кассой.</param>
    private List<SubmittedJob> Dispatch(ReceiptOrder order, PrintTrigger trigger,
                                        string? paymentTitle = null,
                                        IReadOnlySet<string>? except = null,
                                        bool own = true, FiscalPrint? fiscal = null)
    {
        // Скидки меню раскрываются до разбора по принтерам.
        order = MenuDiscounts.Annotate(order, _dishById);

        // The drawer kick is queued here, before planning, because in a fiscal sale Plan skips
        // every receipt printer. The drawer printers could otherwise get no job at all. It is also
        // queued when Plan ends up empty.
        var receiptOnFr = fiscal is not null && trigger == PrintTrigger.OnPayment;

        // Денежный ящик при фискальной продаже — на тех же принтерах, что печатают
        // оплату. Ключ — заказ.
        if (receiptOnFr && fiscal!.KickDrawer)
            KickDrawers(DrawerTargets(Printers.Profiles.Where(p =>
                    p.IsActive && p.HasAddress && Matches(p, trigger)
                    && except?.Contains(p.Id) != true)), order.Id);

        // Plan runs on the annotated order, so line discounts are already set before the split by
        // printer.
        var jobs = Plan(order, trigger, except, receiptOnFr: receiptOnFr);
        if (jobs.Count == 0)
        {
            // An empty plan is normal for add jobs when every line was printed before.
            AppLog.Debug("printer", $"печатать нечего ({trigger}) — нет новых позиций");
            return [];
        }

        // Only add jobs confirm their lines. Payment and cancel leave the history untouched.
        return Submit(jobs, order, trigger, paymentTitle,
                      claimed: trigger == PrintTrigger.OnAdd, own: own);
    }

    /// <summary>
    /// Кладёт задания в очереди принтеров. <paramref name="claimed"/> — позиции
    /// отмечаются напечатанными после подачи задания.
    /// </summary>
    private List<SubmittedJob> Submit(List<PrintJob> jobs, ReceiptOrder order,
                                      PrintTrigger trigger, string? paymentTitle,
                                      bool claimed = false, bool own = false)
    {
        // Реквизиты заведения и сети собираются раз за заказ, не за принтер.
        var ctx = _context();

        // Jobs are submitted in printer order, one ticket each.
        var submitted = new List<SubmittedJob>(jobs.Count);
        foreach (var job in jobs)
        {
            // Rendering is deferred to the queue, and the context was captured once above. For add
            // jobs, the claimed callback confirms exactly this printer's lines for this order
            // under the order key.
            var ticket = Queue.Submit(job.Profile, TitleFor(job, order, trigger),
                PrintPolicy.Auto,
                key: order.Id,
                render: profile => Render(profile, job.Items, order, trigger, paymentTitle, ctx),
                claimed: claimed ? () => { _printed.Confirm(job.Profile.Id, order.Id, job.Items); } : null,
                own: own);
            submitted.Add(new SubmittedJob(job.Profile, ticket));
        }
        return submitted;
    }

    // ----------------------------------------------------------- билет бесстолого

    /// <summary>
    /// Билет заказа без стола: все позиции по разделам на принтеры добавления, без
    /// сверки с журналом напечатанного.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SubmittedJob> DispatchTicket(
        ReceiptOrder order, System.Collections.Generic.IReadOnlySet<string>? except = null)
    {
        // There is no history check and no claim. Submit defaults own to false, so these jobs are
        // not marked as this register's.
        order = MenuDiscounts.Annotate(order, _dishById);
        var jobs = new List<PrintJob>();
        foreach (var profile in AddTargets(_printers.Profiles))
        {
            if (except is not null && except.Contains(profile.Id)) continue;
            var items = order.Items
                .Where(item => profile.HandlesSection(item.SectionName)).ToList();
            if (items.Count > 0) jobs.Add(new PrintJob(profile, items));
        }
        return Submit(jobs, order, PrintTrigger.OnAdd, null);
    }

    /// <summary>Принтеры добавления: активные, с адресом.</summary>
    internal static List<PrinterProfile> AddTargets(System.Collections.Generic.IEnumerable<PrinterProfile> profiles) =>
        profiles.Where(p => p.IsActive && p.HasAddress && Matches(p, PrintTrigger.OnAdd)).ToList();

    /// <summary>Есть ли у заказа позиции хоть для одного из принтеров.</summary>
    internal static bool CanPrintTicket(ReceiptOrder order,
        System.Collections.Generic.IReadOnlyList<PrinterProfile> targets) =>
        order.Items.Any(item => targets.Any(profile => profile.HandlesSection(item.SectionName)));

    /// <summary>Есть ли куда печатать билет этого заказа.</summary>
    public bool CanPrintTicket(ReceiptOrder order) =>
        CanPrintTicket(order, AddTargets(_printers.Profiles));

    public void ReserveTicket(ReceiptOrder order) =>
        ReserveTicket(order, AddTargets(_printers.Profiles), _printed);

    /// <summary>
    /// Позиции билета отмечаются напечатанными на каждом принтере добавления —
    /// следующая печать их не повторит.
    /// </summary>
    internal static void ReserveTicket(ReceiptOrder order,
        IReadOnlyList<PrinterProfile> targets, PrintedItems printed)
    {
        // Each add printer marks only the lines of its own sections. Printers with none are left
        // untouched.
        foreach (var profile in targets)
        {
            var items = order.Items.Where(item => profile.HandlesSection(item.SectionName)).ToList();
            if (items.Count > 0) printed.MarkOnce(profile.Id, order.Id, items);
        }
    }

    private static byte[] Render(PrinterProfile profile, IReadOnlyList<ReceiptItem> items,
                                 ReceiptOrder order, PrintTrigger trigger, string? paymentTitle,
                                 ReceiptContext ctx)
    {
        if (profile.KitchenFormat)
        {
            var title = SectionTitle(profile, items);
            // A kitchen-format printer always gets a kitchen ticket, a payment trigger included.
            // Only a cancel switches it to a cancel ticket.
            return trigger == PrintTrigger.OnCancel
                ? ReceiptContent.KitchenCancelTicket(order, title, items, profile)
                : ReceiptContent.KitchenTicket(order, title, items, profile);
        }

        // Any trigger other than payment or cancel prints a precheck.
        var kind = trigger switch
        {
            PrintTrigger.OnPayment => ReceiptKind.Sale,
            PrintTrigger.OnCancel => ReceiptKind.Cancelled,
            _ => ReceiptKind.Precheck,
        };
        // При добавлении — только новые позиции, иначе — заказ по разделам принтера.
        var body = trigger == PrintTrigger.OnAdd ? AddedOnly(order, items) : OrderWith(order, items);
        return ReceiptContent.Order(body, ctx, kind, paymentTitle, profile);
    }

    /// <summary>
    /// Только добавленные позиции: суммы считаются по их цене, без скидки заказа.
    /// </summary>
    internal static ReceiptOrder AddedOnly(ReceiptOrder order,
                                           IReadOnlyList<ReceiptItem> items)
    {
        // Each line total is recomputed from price. For example, 150×2=300 and 120×1=120 give
        // subtotal 420, discount 0 and total 420.
        var priced = items.Select(i =>
            i with { Total = i.Price * i.Quantity }).ToList();
        var total = priced.Sum(l => l.Total);
        return order with
        {
            Items = priced,
            Subtotal = total,
            Discount = 0m,
            Total = total,
        };
    }

    /// <summary>
    /// Items are a filtered subset of order.Items. An equal count means the printer handles every
    /// line, and the order keeps its own totals.
    /// </summary>
    private static ReceiptOrder OrderWith(ReceiptOrder order, IReadOnlyList<ReceiptItem> items) =>
        items.Count == order.Items.Count ? order : order.WithItems(items);

    // Заголовок задания: вид печати и заказ — без этого при нескольких открытых
    // столах в очереди не различить, чьё задание.
    private static string TitleFor(PrintJob job, ReceiptOrder order, PrintTrigger trigger)
    {
        var head = job.Profile.KitchenFormat
            ? trigger == PrintTrigger.OnCancel
                ? "Отмена «" + SectionTitle(job.Profile, job.Items) + "»"
                : "Лист «" + SectionTitle(job.Profile, job.Items) + "»"
            : trigger switch
              {
                  PrintTrigger.OnPayment => "Чек",
                  PrintTrigger.OnCancel => "Отмена",
                  _ => "Пречек",
              };
        return $"{head} · {OrderLabel(order)}";
    }

    /// <summary>
    /// A table number wins. Otherwise a positive number gives "заказ №12", and zero or negative
    /// gives plain "заказ".
    /// </summary>
    private static string OrderLabel(ReceiptOrder order)
        => string.IsNullOrWhiteSpace(order.TableNumber)
            ? order.Number > 0 ? $"заказ №{order.Number}" : "заказ"
            : $"стол {order.TableNumber}";

    // -------------------------------------------------------------- пречек

    /// <summary>
    /// Есть ли куда печатать пречек — он идёт и на принтер, где печать чеков не включена.
    /// </summary>
    public bool CanPrintPrecheck() => PrecheckTargets(_printers.Profiles).Count > 0;

    public bool PrecheckIsFallback() => PrecheckRoute(_printers.Profiles).Fallback;

    /// <summary>
    /// Куда печатать пречек: принтеры чеков с ручной печатью, иначе принтеры чеков без
    /// разделов, иначе один запасной — сначала чековый, потом любой с адресом.
    /// </summary>
    internal static PrecheckRouting PrecheckRoute(
        System.Collections.Generic.IEnumerable<PrinterProfile> profiles)
    {
        // An empty active list ends in the fallback branch with no targets and Fallback set to
        // true.
        var active = profiles.Where(p => p.IsActive && p.HasAddress).ToList();
        var accounting = active.Where(p => !p.KitchenFormat).ToList();

        // Принтеры ручной печати — первыми.
        var typed = accounting.Where(p => p.IsManualPrint).ToList();
        if (typed.Count > 0) return new(typed, false);

        // Затем принтеры чеков без назначенных разделов.
        var noChecks = accounting.Where(p => p.SectionNames.Count == 0).ToList();
        if (noChecks.Count > 0) return new(noChecks, false);

        // Fallback is set only here. The first two branches may return several printers, while
        // this one returns at most one.
        var fallback = accounting.FirstOrDefault(p => p.PrintOnPayment)
            ?? accounting.FirstOrDefault()
            ?? active.FirstOrDefault(p => p.PrintOnPayment) // только кухонные…
            ?? active.FirstOrDefault();                     // …иначе любой с адресом
        // A fallback with no printer at all still reports Fallback as true.
        IReadOnlyList<PrinterProfile> targets = fallback is not null ? [fallback] : [];
        return new(targets, true);
    }

    internal static IReadOnlyList<PrinterProfile> PrecheckTargets(
        System.Collections.Generic.IEnumerable<PrinterProfile> profiles) =>
        PrecheckRoute(profiles).Targets;

    // --------------------------------------------------------------- печать официанта

    /// <summary>Есть ли куда печатать чек официанта — без него оплата без чека — осознанное решение.</summary>
    public bool CanPrintWaiterReceipt() => HasPrinters(PrintTrigger.OnPayment);

    /// <summary>
    /// Чек официантского заказа: те же принтеры оплаты, но без журнала повторов
    /// кассы; журнал напечатанного по заказу после печати забывается.
    /// </summary>
    public IReadOnlyList<SubmittedJob> AfterWaiterPayment(
        ReceiptOrder order, PaymentMethod method,
        IReadOnlySet<string>? except = null) =>
        order.Items.Count == 0 ? []
        : DispatchPayment(order, method, journal: false, except: except);

    /// <summary>
    /// Метод оплаты по оплаченным платежам: один — он, несколько — смешанный,
    /// ни одного — неизвестный.
    /// </summary>
    internal static PaymentMethod PaymentMethodOf(IReadOnlyList<OrderPaymentDto> payments)
    {
        // A null list counts as empty, and status matching ignores case. For example, paid cash
        // plus paid card gives Mixed, while two paid cash payments give cash.
        var methods = (payments ?? [])
            .Where(p => string.Equals(p.Status, "paid", StringComparison.OrdinalIgnoreCase))
            .Select(p => PaymentMethods.Parse(p.Method))
            .Distinct()
            .ToList();
        return methods.Count switch { 0 => PaymentMethod.Unknown, 1 => methods[0], _ => PaymentMethod.Mixed };
    }

    // --------------------------------------------------------- пречек по кнопке

    /// <summary>
    /// Пречек по кнопке кассира: на каждый принтер пречека, интерактивно. Возвращает
    /// первый успешный итог, иначе последний.
    /// </summary>
    public async Task<PrintOutcome> PrintManualCheckAsync(ReceiptOrder order)
    {
        var targets = PrecheckTargets(_printers.Profiles);
        if (targets.Count == 0)
            return PrintOutcome.Failed("Нет принтера для пречека — добавьте принтер чеков в настройках");

        // The context is read once so all targets print the same details.
        var ctx = _context();
        // Скидки раскрываются так же, как в пречеке с сервера.
        var priced = MenuDiscounts.Annotate(order, _dishById);
        // Каждому принтеру своё задание; ждём все сразу — принтер без связи не
        // задерживает остальные.
        var tickets = targets.Select(profile => Queue.Submit(profile, "Пречек · " + OrderLabel(order),
            PrintPolicy.Interactive,
            render: p => ReceiptContent.Order(priced, ctx, ReceiptKind.Precheck, paymentTitle: null, profile: p)))
            .ToList();
        // All targets are awaited together. The list is never empty here because targets were
        // checked above.
        var outcomes = await Task.WhenAll(tickets.Select(t => t.Completion));
        // The first success wins, even if other printers failed.
        return outcomes.FirstOrDefault(o => o.Ok) ?? outcomes.LastOrDefault()
            ?? PrintOutcome.Failed("Принтер не ответил");
    }

    /// <summary>
    /// Пречек от официанта — в очереди принтеров пречека, кроме исключённых.
    /// </summary>
    public IReadOnlyList<SubmittedJob> EnqueueWaiterPrecheck(
        ReceiptOrder order, IReadOnlySet<string>? except = null)
    {
        // An excluded set that covers every target returns an empty list without touching the
        // queue.
        var targets = PrecheckTargets(_printers.Profiles)
            .Where(p => except?.Contains(p.Id) != true)
            .ToList();
        if (targets.Count == 0) return [];

        var ctx = _context();
        var priced = MenuDiscounts.Annotate(order, _dishById);
        var submitted = new List<SubmittedJob>(targets.Count);
        foreach (var profile in targets)
        {
            var ticket = Queue.Submit(profile, "Пречек официанта · " + OrderLabel(order),
                PrintPolicy.Auto, render: p => ReceiptContent.Order(priced, ctx, ReceiptKind.Precheck, paymentTitle: null, profile: p));
            submitted.Add(new SubmittedJob(profile, ticket));
        }
        return submitted;
    }

    // ------------------------------------------------------------- тест

    public Task<PrintOutcome> PrintTestAsync(PrinterProfile profile) =>
        Once(profile, "Тест", p => ReceiptContent.Test(_context(), p));

    public Task<PrintOutcome> PrintCodePageTestAsync(PrinterProfile profile,
        IReadOnlyList<int> pages) =>
        Once(profile, $"Подбор кодировки ({pages.Count} стр.)",
            p => ReceiptContent.CodePageDiagnostic(p.PaperChars, pages));

    public Task<PrintOutcome> PrintSelfTestAsync(PrinterProfile profile) =>
        Once(profile, "Сервисный чек", _ => ReceiptContent.PrinterSelfTest());

    /// <summary>
    /// Разовая печать с политикой Once.
    /// </summary>
    private Task<PrintOutcome> Once(PrinterProfile profile, string title,
                                    Func<PrinterProfile, byte[]> render)
    {
        // Only the address is checked, not IsActive, so an inactive printer can still be tested.
        if (!profile.HasAddress)
            return Task.FromResult(PrintOutcome.Failed(
                "У принтера «" + profile.Name + "» не задан адрес"));
        return Queue.Submit(profile, title, PrintPolicy.Once, render: render).Completion;
    }

    // --------------------------------------------------------------- правила

    /// <summary>
    /// При фискальной продаже чек покупателю печатает регистратор — принтеры чеков его
    /// не дублируют; кухонные листы печатаются как обычно.
    /// </summary>
    internal static bool SkipsGuestReceipt(PrinterProfile profile, bool receiptOnFr)
        => receiptOnFr && !profile.KitchenFormat;

    /// <summary>
    /// Адресаты денежного ящика — принтеры чеков с включённым ящиком.
    /// Активность и адрес проверены выше по цепочке, здесь — только роли принтера.
    /// </summary>
    internal static List<PrinterProfile> DrawerTargets(IEnumerable<PrinterProfile> profiles) =>
        profiles.Where(p => !p.KitchenFormat && p.OpenCashDrawer).ToList();

    /// <summary>Команда ESC p: открыть ящик, импульс 25/25.</summary>
    internal static byte[] DrawerKick() => [0x1B, 0x70, 0x00, 25, 25];

    /// <summary>
    /// Команда ящика ставится в очередь каждого принтера под ключом заказа, с одним и тем
    /// же названием задания.
    /// </summary>
    private void KickDrawers(IReadOnlyList<PrinterProfile> targets, string key)
    {
        // Every target gets the same title and key, and no result is returned.
        foreach (var profile in targets)
            Queue.Submit(profile, DrawerJobTitle, PrintPolicy.Auto,
                render: _ => DrawerKick(), key: key);
    }

    /// <summary>
    /// Печатает ли принтер по триггеру. Принтеры ручной печати сами не печатают.
    /// </summary>
    private static bool Matches(PrinterProfile profile, PrintTrigger trigger) =>
        !profile.IsManualPrint && trigger switch
        {
            PrintTrigger.OnAdd => profile.PrintOnAdd,
            PrintTrigger.OnPayment => profile.PrintOnPayment,
            _ => profile.PrintOnAdd || profile.PrintOnPayment,
        };

    /// <summary>Раздел в заголовке: его имя, а если разделов не назначено — название принтера.</summary>
    internal static string SectionTitle(PrinterProfile profile, IReadOnlyList<ReceiptItem> items)
    {
        // Names are trimmed and compared ignoring case. For example, "Бар" and " бар" count as one
        // section.
        var sections = items.Select(i => i.SectionName?.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A single section is used only if every line has one. One unsectioned line drops through
        // to the printer's own sections.
        if (sections.Count == 1 && items.All(i => !string.IsNullOrWhiteSpace(i.SectionName)))
            return sections[0];

        // Принтеру назначен один раздел — он и в заголовке.
        if (profile.SectionNames.Count == 1) return profile.SectionNames[0];

        // Название принтера годится, только если оно задано и не совпадает с адресом.
        var named = !string.IsNullOrWhiteSpace(profile.Name) && profile.Name != profile.Host;

        // For a printer with no assigned sections, the name is preferred only when it is set and
        // differs from the host.
        if (profile.SectionNames.Count == 0)
            return sections.Count switch { 0 => profile.Name, 1 => sections[0], _ => named ? profile.Name : sections[0] };

        return named ? profile.Name : profile.SectionNames[0];
    }

    /// <summary>
    /// Чек оплаты. С <paramref name="journal"/> чек по одному заказу печатается не
    /// больше одного раза; после печати журнал напечатанного по заказу забывается.
    /// </summary>
    private List<SubmittedJob> DispatchPayment(ReceiptOrder order, PaymentMethod method,
                                               bool journal = true,
                                               IReadOnlySet<string>? except = null,
                                               FiscalPrint? fiscal = null)
    {
        // The order is marked before checking for printers. A repeated payment is therefore
        // suppressed even if the first one printed nothing. The waiter path passes journal false
        // and is never suppressed.
        if (journal && !MarkPaymentPrinted(order.Id))
        {
            AppLog.Info("printer", "чек по заказу " + order.Id + " уже напечатан — повтор пропущен");
            return [];
        }

        // ForgetOrder runs whether or not anything printed, but not when the repeat was skipped
        // above.
        var jobs = HasPrinters(PrintTrigger.OnPayment)
            ? Dispatch(order, PrintTrigger.OnPayment, PaymentMethods.Title(method), except,
                       own: journal, fiscal: fiscal)
            : [];
        // Заказ закрылся — больше не печатается; журнал его печатей уходит с ним.
        ForgetOrder(order.Id);
        return jobs;
    }

    /// <summary>
    /// Отмечает, что чек по заказу напечатан; false — если отметка уже была. Хранятся
    /// последние <see cref="PaidJournalLimit"/> заказов.
    /// </summary>
    private bool MarkPaymentPrinted(string orderId)
    {
        // Contains and Enqueue must happen under one lock. Without it, two concurrent payments for
        // the same order could both pass the check and print two receipts.
        using (_paidGate.EnterScope())
        {
            if (_paidOrders.Contains(orderId)) return false;
            // Only the last PaidJournalLimit (64) orders are kept. Once 64 newer orders have been
            // paid, an order dropped from the queue can print its receipt again.
            _paidOrders.Enqueue(orderId);
            while (_paidOrders.Count > PaidJournalLimit) _paidOrders.Dequeue();
            return true;
        }
    }

    private sealed record PrintJob(PrinterProfile Profile,
                                   IReadOnlyList<ReceiptItem> Items);

    /// <summary>
    /// Куда слать пречек. <see cref="Fallback"/> — пречек идёт на запасной принтер.
    /// </summary>
    internal sealed record PrecheckRouting(IReadOnlyList<PrinterProfile> Targets, bool Fallback);
}
