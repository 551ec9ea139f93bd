/*
 * Holds the purchasing state for the UI: the supplier list, the purchase orders and an in-memory
 * cart that belongs to a single supplier. Mutating cart methods route through NotifyCartChanged,
 * which raises the derived-property notifications and the CartChanged event. The load methods call
 * StoreApi, then sync the observable collections in place through Replace, so bound lists change
 * only where an item differs. Order actions (place, receive, cancel) update Orders from the
 * server's reply, and Reset returns everything to the unloaded state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;

namespace EldeVex.Core.Services;

/// <summary>
/// Состояние закупок: витрина поставщиков и каталог, заказы поставщикам и корзина.
/// Корзина в памяти, переживает переходы между вкладками; смена поставщика очищает её.
/// </summary>
public sealed partial class StoreStore : ObservableObject
{
    private readonly StoreApi _api;

    public StoreStore(StoreApi api) => _api = api;

    [ObservableProperty] public partial bool IsLoadingSuppliers { get; set; }
    [ObservableProperty] public partial string? SuppliersError { get; set; }

    /// <summary>Витрина загружена хотя бы раз.</summary>
    [ObservableProperty] public partial bool AreSuppliersResolved { get; set; }

    [ObservableProperty] public partial bool IsLoadingOrders { get; set; }
    [ObservableProperty] public partial string? OrdersError { get; set; }

    /// <summary>Заказы загружены хотя бы раз.</summary>
    [ObservableProperty] public partial bool AreOrdersResolved { get; set; }

    /// <summary>Поставщик корзины; его смена пересчитывает MinOrderShortfall.</summary>
    [ObservableProperty] public partial StoreSupplierProfileDto? CartSupplier { get; set; }

    public ObservableCollection<StoreSupplierDto> Suppliers { get; } = [];
    public ObservableCollection<PurchaseOrderDto> Orders { get; } = [];
    /// <summary>
    /// One line per product id, compared ordinally, so adding the same product again raises its
    /// quantity instead of adding a second line.
    /// </summary>
    private readonly Dictionary<string, CartLine> _cart = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised after each change that NotifyCartChanged reports, after the property notifications.
    /// </summary>
    public event EventHandler? CartChanged;

    public int CartItemsCount => _cart.Count;
    public int CartTotal
    {
        // Recomputed on every read by summing the line totals; nothing is cached.
        get { var total = 0; foreach (var line in _cart.Values) total += line.LineTotal; return total; }
    }
    public bool IsCartEmpty => _cart.Count == 0;

    /// <summary>Сколько не хватает до порогового minOrderAmount поставщика; null — порога нет или он достигнут.</summary>
    public int? MinOrderShortfall
    {
        get
        {
            // Example: a threshold of 1000 with a cart total of 750 gives 250; at a total of 1000
            // or more, or with no supplier or no threshold, the result is null.
            var min = CartSupplier?.MinOrderAmount ?? 0;
            if (min <= 0) return null;
            var shortfall = min - CartTotal;
            return shortfall > 0 ? shortfall : null;
        }
    }

    /// <summary>
    /// Returns a new list sorted by product name in the current culture, so callers can iterate it
    /// while the cart changes.
    /// </summary>
    public List<CartLine> CartLines() =>
        _cart.Values.OrderBy(line => line.Product.Name, StringComparer.CurrentCulture).ToList();
    public decimal QtyFor(string productId) => _cart.TryGetValue(productId, out var l) ? l.Qty : 0m;

    // --- Корзина: заказ только у одного поставщика ---

    /// <summary>Добавить товар; смена поставщика очищает прежнюю корзину.</summary>
    public void Add(StoreProductDto product, StoreSupplierProfileDto supplier, decimal step = 1m)
    {
        // Comparing by Id means a null CartSupplier also takes this branch; on the first add it
        // clears an already empty cart and sets the supplier.
        if (CartSupplier?.Id != supplier.Id)
        {
            _cart.Clear();
            CartSupplier = supplier;
        }
        // Example: an existing quantity of 2 with step 1 becomes 3; a product not yet in the cart
        // starts at the step.
        var qty = QtyFor(product.Id) + step;
        _cart[product.Id] = new CartLine(product, qty);
        NotifyCartChanged();
    }

    /// <summary>Выставить количество товара; ноль и меньше — убрать строку.</summary>
    public void SetQty(string productId, decimal qty)
    {
        // Unknown ids are ignored with no notification, so Increment cannot add a product that is
        // not already in the cart; only Add creates lines.
        if (!_cart.TryGetValue(productId, out var line)) return;
        // Example: Decrement on a quantity of 1 gives 0, so the line is removed.
        if (qty <= 0) _cart.Remove(productId);
        else _cart[productId] = line with { Qty = qty };
        // Once the last line is gone the supplier is dropped, so the next Add can start a cart
        // with any supplier.
        DropSupplierIfEmpty();
        NotifyCartChanged();
    }

    public void Increment(string productId, decimal step = 1m) => SetQty(productId, QtyFor(productId) + step);
    public void Decrement(string productId, decimal step = 1m) => SetQty(productId, QtyFor(productId) - step);

    public void Remove(string productId)
    {
        if (!_cart.Remove(productId)) return;
        DropSupplierIfEmpty();
        NotifyCartChanged();
    }

    public void ClearCart()
    {
        // Skips the notification when there is nothing to clear.
        if (_cart.Count == 0 && CartSupplier == null) return;
        _cart.Clear();
        CartSupplier = null;
        NotifyCartChanged();
    }

    // --- Витрина поставщиков ---

    public async Task LoadSuppliersAsync(CancellationToken ct = default)
    {
        // The finally block resets the flag whether the load succeeds, fails or is cancelled.
        IsLoadingSuppliers = true;
        try
        {
            var suppliers = await _api.SuppliersAsync(ct);
            // Suppliers are matched by Id, so an entry stays in place unless the supplier at that
            // position changes.
            Replace(Suppliers, suppliers, supplier => supplier.Id);
            SuppliersError = null;
            AreSuppliersResolved = true;
        }
        catch (OperationCanceledException)
        {
            // Загрузка отменена — прежний список остаётся.
        }
        catch (Exception error)
        {
            // The previous list and the resolved flag are left as they were, so stale data stays
            // visible next to the error.
            SuppliersError = error.Message;
        }
        finally
        {
            IsLoadingSuppliers = false;
        }
    }

    /// <summary>
    /// Fetches the catalogue straight from the API on each call; the store keeps no copy.
    /// </summary>
    public Task<StoreSupplierDetailDto> CatalogAsync(string supplierId, CancellationToken ct = default) =>
        _api.CatalogAsync(supplierId, ct);

    // --- Заказы поставщикам ---

    public async Task LoadOrdersAsync(CancellationToken ct = default)
    {
        IsLoadingOrders = true;
        try
        {
            var orders = await _api.OrdersAsync(ct);
            // The key combines Id, Status and SupplyId, so an order whose status or supply changes
            // is replaced and its view updates.
            Replace(Orders, orders, order => order.Id + order.Status + order.SupplyId);
            OrdersError = null;
            AreOrdersResolved = true;
        }
        catch (OperationCanceledException)
        {
            // Загрузка отменена — прежний список остаётся.
        }
        catch (Exception error)
        {
            OrdersError = error.Message;
        }
        finally
        {
            IsLoadingOrders = false;
        }
    }

    /// <summary>Заказ поставщику из корзины; новый заказ встаёт в начало списка.</summary>
    public async Task<PurchaseOrderDto> PlaceOrderAsync(string? comment, string? phone, string? address,
        CancellationToken ct = default)
    {
        // Both a missing supplier and an empty cart throw, before any request is sent.
        var supplier = CartSupplier ?? throw new InvalidOperationException("Корзина пуста");
        if (_cart.Count == 0) throw new InvalidOperationException("Корзина пуста");
        var order = await _api.CreateOrderAsync(
            supplier.Id, _cart.Values.Select(line => (line.Product.Id, line.Qty)), comment, phone, address, ct);
        // Inserted at the top without checking for an existing order with the same Id.
        Orders.Insert(0, order);
        AreOrdersResolved = true;
        return order;
    }

    /// <summary>Приёмка заказа с оплатой из выбранного источника.</summary>
    public async Task<PurchaseOrderDto> ReceiveAsync(string orderId, string paymentSource, bool allowNegativeCash = false,
        CancellationToken ct = default)
    {
        // The returned order replaces the one with the same Id, or is added at the top if it is
        // not in the list.
        var received = await _api.ReceiveOrderAsync(orderId, paymentSource, allowNegativeCash, ct);
        Upsert(received);
        return received;
    }

    public async Task<PurchaseOrderDto> CancelAsync(string orderId, CancellationToken ct = default)
    {
        var cancelled = await _api.CancelOrderAsync(orderId, ct);
        Upsert(cancelled);
        return cancelled;
    }

    /// <summary>Сброс всех данных, включая корзину.</summary>
    public void Reset()
    {
        Suppliers.Clear();
        Orders.Clear();
        _cart.Clear();
        CartSupplier = null;
        SuppliersError = null;
        OrdersError = null;
        AreSuppliersResolved = false;
        AreOrdersResolved = false;
        // Raises the cart notifications even when the cart was already empty, so bindings reflect
        // the reset.
        NotifyCartChanged();
    }

    /// <summary>
    /// Called by the generated CartSupplier setter; the shortfall depends on the supplier's
    /// threshold, so it must be raised here as well.
    /// </summary>
    partial void OnCartSupplierChanged(StoreSupplierProfileDto? value) => OnPropertyChanged(nameof(MinOrderShortfall));

    private void DropSupplierIfEmpty()
    {
        if (_cart.Count == 0) CartSupplier = null;
    }

    private void NotifyCartChanged()
    {
        OnPropertyChanged(nameof(CartItemsCount));
        OnPropertyChanged(nameof(CartTotal));
        OnPropertyChanged(nameof(IsCartEmpty));
        OnPropertyChanged(nameof(MinOrderShortfall));
        CartChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Upsert(PurchaseOrderDto order)
    {
        // Linear scan by Id; the first match is replaced in place and the method returns.
        for (var i = 0; i < Orders.Count; i++)
        {
            if (Orders[i].Id != order.Id) continue;
            Orders[i] = order;
            return;
        }
        Orders.Insert(0, order);
        AreOrdersResolved = true;
    }

    /// <summary>Обновление на месте: элемент заменяется, только если его ключ изменился.</summary>
    private static void Replace<T>(ObservableCollection<T> target, List<T> fresh, Func<T, string> key)
    {
        // Example: target [A, B, C] with fresh [A, D] keeps A, replaces B with D at index 1, then
        // the loop below trims C.
        for (var i = 0; i < fresh.Count; i++)
        {
            if (i >= target.Count) { target.Add(fresh[i]); continue; }
            if (key(target[i]) != key(fresh[i])) target[i] = fresh[i];
        }
        while (target.Count > fresh.Count) target.RemoveAt(target.Count - 1);
    }
}
