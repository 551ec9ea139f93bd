/*
 * Runs a store screen with four pages (suppliers, catalog, cart and orders) on top of a shared
 * StoreStore, switching between them through Page. The constructor subscribes to the store's
 * supplier and order collections and to its property changes. Each change rebuilds the tile or row
 * view models and re-raises the computed properties that depend on it. The catalog, cart and order
 * detail view models are created on navigation and disposed before they are replaced or when the
 * screen deactivates. Supplier, order and catalog loads each hold their own cancellation source,
 * which is cancelled when a newer load of the same kind starts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Store;

public sealed partial class StoreViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Holds every supplier tile, unfiltered; Tiles holds only the ones that match Search.
    /// ShowInitialLoader, HasAnySuppliers and EmptyTitle read this list, so they ignore the filter.
    /// </summary>
    private readonly List<SupplierTileViewModel> _tiles = [];
    private readonly StoreStore _store;
    private readonly ShiftStore _shift;
    private readonly AppSettings _settings;
    /// <summary>
    /// Kept so DisposeCatalog can cancel a catalog load that is still running when the user leaves
    /// or opens another supplier.
    /// </summary>
    private CancellationTokenSource? _catalogCts;
    private CancellationTokenSource? _suppliersCts;
    private CancellationTokenSource? _ordersCts;

    private readonly ShiftFiscal? _fiscal;

    public StoreViewModel(StoreStore store, ShiftStore shift, AppSettings settings,
        ShiftFiscal? fiscal = null)
    {
        _store = store;
        _shift = shift;
        _settings = settings;
        _fiscal = fiscal;

        // Any change to either collection rebuilds the whole list of view models from the store;
        // individual add or remove events are not applied one by one.
        _store.Suppliers.CollectionChanged += (_, _) => RebuildTiles();
        _store.Orders.CollectionChanged += (_, _) => RebuildOrders();
        _store.PropertyChanged += OnStoreChanged;
    }

    public ObservableCollection<SupplierTileViewModel> Tiles { get; } = [];

    [ObservableProperty] private StorePage _page;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private StoreCatalogViewModel? _catalog;
    [ObservableProperty] private StoreCartViewModel? _cart;
    // Одна карточка товара на весь магазин — открывается из каталога.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProductDetail))]
    private StoreProductViewModel? _productDetail;

    public ObservableCollection<PurchaseOrderRowViewModel> Orders { get; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOrderDetail))]
    private PurchaseOrderDetailViewModel? _orderDetail;

    public bool IsSubHeaderVisible => Page is not StorePage.Suppliers;

    /// <summary>
    /// The catalog title falls back to a fixed label while no catalog exists. The suppliers page
    /// yields an empty string, since its sub-header is hidden.
    /// </summary>
    public string SubHeaderTitle => Page switch
    {
        StorePage.Catalog => Catalog?.Title ?? "Каталог",
        StorePage.Cart => "Корзина",
        StorePage.Orders => "Мои заказы",
        _ => string.Empty,
    };

    public bool IsSuppliersVisible => Page == StorePage.Suppliers;
    public bool IsCatalogVisible => Page == StorePage.Catalog;
    public bool IsCartVisible => Page == StorePage.Cart;
    public bool IsOrdersVisible => Page == StorePage.Orders;
    public bool HasSearchText => Search.Length > 0;

    /// <summary>
    /// Центральный лоадер — пока список поставщиков ещё ни разу не показан.
    /// </summary>
    public bool ShowInitialLoader => _tiles.Count == 0 && _store.IsLoadingSuppliers;

    /// <summary>Загрузка завершена, но показывать нечего: ошибка или пустой список.</summary>
    public bool IsEmpty => Tiles.Count == 0 && !_store.IsLoadingSuppliers && _store.AreSuppliersResolved;

    public bool HasTiles => Tiles.Count > 0;
    public bool HasAnySuppliers => _tiles.Count > 0;

    /// <summary>Подпись над списком — число поставщиков, если их больше одного.</summary>
    public string? SuppliersNote => Tiles.Count > 1
        ? Tiles.Count.ToString(CultureInfo.InvariantCulture)
        : null;

    /// <summary>Есть ли у поставщиков логотипы.</summary>
    public bool ShowsSupplierLogos => Tiles.Any(tile => tile.HasLogo);

    /// <summary>Отступ сепаратора: при логотипах — 56, иначе 0.</summary>
    public double SupplierSeparatorInset => ShowsSupplierLogos ? 56 : 0;

    /// <summary>
    /// A supplier error message wins. Otherwise an empty _tiles list means there are no suppliers
    /// at all, and a non-empty one means the search matched nothing.
    /// </summary>
    public string EmptyTitle => _store.SuppliersError ?? (_tiles.Count == 0
        ? "Поставщики не подключены"
        : "Ничего не найдено");

    public string EmptyDescription => _store.SuppliersError is null
        ? "Здесь появятся поставщики, доступные вашему заведению"
        : "Проверьте подключение к серверу и повторите попытку";

    public string EmptyIconKey => _store.SuppliersError is null ? "IconStorefront" : "IconWarning";

    /// <summary>Заказов ещё не загружали — вместо «нет заказов» показываем лоадер.</summary>
    public bool ShowOrdersLoader => Orders.Count == 0 && _store.IsLoadingOrders;
    /// <summary>
    /// Same pattern as IsEmpty, applied to orders; orders have no search filter.
    /// </summary>
    public bool IsOrdersEmpty => Orders.Count == 0 && !_store.IsLoadingOrders && _store.AreOrdersResolved;

    public string OrdersEmptyTitle => _store.OrdersError ?? "Заказов пока нет";

    public string OrdersEmptyDescription => _store.OrdersError is null
        ? "Оформите заказ в магазине — он появится здесь"
        : "Проверьте подключение к серверу и повторите попытку";

    public string OrdersEmptyIconKey => _store.OrdersError is null ? "IconClipboard" : "IconWarning";

    public string OrdersFooterText => $"Всего заказов: {Orders.Count}";

    public bool HasOrders => Orders.Count > 0;

    /// <summary>Есть ли у строк заказов логотипы.</summary>
    public bool ShowsOrderLogos => Orders.Any(order => order.HasLogo);

    /// <summary>Отступ сепаратора: при логотипах — 56, иначе 0.</summary>
    public double OrderSeparatorInset => ShowsOrderLogos ? 56 : 0;

    /// <summary>Открыта карточка товара.</summary>
    public bool HasProductDetail => ProductDetail is not null;

    public bool HasOrderDetail => OrderDetail is not null;

    /// <summary>Ярлык корзины — на списке поставщиков, если в корзине есть товары.</summary>
    public bool IsCartShortcutVisible => Page == StorePage.Suppliers && _store.CartItemsCount > 0;

    public string CartShortcutTitle => $"Корзина · {_store.CartItemsCount}";

    /// <summary>Панель корзины в каталоге — когда каталог её показывает.</summary>
    public bool IsCatalogCartVisible => Page == StorePage.Catalog && Catalog is { IsCartBarVisible: true };

    public int CartItemsCount => _store.CartItemsCount;

    /// <summary>
    /// Loads only the first time. A later reload has to go through RefreshSuppliersCommand.
    /// </summary>
    public async Task ActivateAsync()
    {
        // Список уже загружен или загружается — повторный запрос не нужен.
        if (_store.AreSuppliersResolved || _store.IsLoadingSuppliers) return;

        await RefreshSuppliersAsync();
    }

    [RelayCommand]
    private async Task RefreshSuppliersAsync()
    {
        // Cancels the token of any earlier supplier load that is still in flight before starting a
        // new one.
        _suppliersCts?.Cancel();
        _suppliersCts = new CancellationTokenSource();
        await _store.LoadSuppliersAsync(_suppliersCts.Token);
    }

    [RelayCommand]
    private async Task RefreshOrdersAsync()
    {
        _ordersCts?.Cancel();
        _ordersCts = new CancellationTokenSource();
        await _store.LoadOrdersAsync(_ordersCts.Token);
    }

    [RelayCommand]
    private async Task OpenSupplierAsync(SupplierTileViewModel? tile)
    {
        if (tile is null) return;

        // Cancels the previous catalog's load, unsubscribes from it and disposes it before the new
        // one replaces it.
        DisposeCatalog();

        var catalog = new StoreCatalogViewModel(
            tile.Id, tile.Name, _store, _settings.ApiBaseUrl,
            OpenProduct, OpenCart);

        // Subscribes before the catalog is assigned and loaded, so title and cart-bar changes made
        // during loading reach SubHeaderTitle and IsCatalogCartVisible.
        catalog.PropertyChanged += OnCatalogChanged;

        Catalog = catalog;
        Page = StorePage.Catalog;

        // Created after Page switches, so Back or Deactivate during the load cancels it through
        // DisposeCatalog.
        _catalogCts = new CancellationTokenSource();
        await catalog.LoadAsync(_catalogCts.Token);
    }

    [RelayCommand]
    private async Task OpenOrdersAsync()
    {
        // Switches page first, so the orders page can show ShowOrdersLoader while the request
        // runs.
        Page = StorePage.Orders;
        await RefreshOrdersAsync();
    }

    [RelayCommand]
    private void OpenCart()
    {
        DisposeCart();
        // CloseCart is handed in as a callback, so the cart can close itself and return to the
        // right page.
        Cart = new StoreCartViewModel(_store, _settings.ApiBaseUrl, CloseCart);
        Page = StorePage.Cart;
    }

    [RelayCommand]
    private void Back()
    {
        // Leaving the catalog also closes any open product card and disposes the catalog. The cart
        // returns to the catalog when one is still open, and to suppliers when it was opened from
        // the shortcut. Every other page returns to suppliers.
        switch (Page)
        {
            case StorePage.Catalog:
                CloseProduct();
                DisposeCatalog();
                Page = StorePage.Suppliers;
                break;
            case StorePage.Cart:
                DisposeCart();
                Page = Catalog is null ? StorePage.Suppliers : StorePage.Catalog;
                break;
            default:
                Page = StorePage.Suppliers;
                break;
        }
    }

    [RelayCommand]
    private void ClearSearch() => Search = string.Empty;

    [RelayCommand]
    private void CloseProduct() => ProductDetail = null;

    [RelayCommand]
    private void OpenOrder(PurchaseOrderRowViewModel? row)
    {
        if (row is null) return;

        DisposeOrderDetail();
        // The detail receives CloseOrder so it can close itself, plus the optional fiscal service
        // passed to this view model.
        OrderDetail = new PurchaseOrderDetailViewModel(row.Order, _store, _shift, CloseOrder, _fiscal);
    }

    [RelayCommand]
    private void CloseOrder() => DisposeOrderDetail();

    /// <summary>
    /// Cancels pending loads and drops every child view model. The tile and order lists stay in
    /// place, so a later ActivateAsync returns at once if suppliers are already resolved.
    /// </summary>
    public void Deactivate()
    {
        _suppliersCts?.Cancel();
        _ordersCts?.Cancel();
        DisposeOrderDetail();
        DisposeCart();
        CloseProduct();
        DisposeCatalog();
        Page = StorePage.Suppliers;
    }

    public void Dispose()
    {
        // Unsubscribes from the store before Deactivate, so notifications raised while tearing
        // down are no longer handled here.
        _store.PropertyChanged -= OnStoreChanged;
        Deactivate();
    }

    /// <summary>
    /// Passed to each catalog as its product-open callback; only one product card exists for the
    /// whole store.
    /// </summary>
    private void OpenProduct(StoreProductViewModel product) => ProductDetail = product;

    private void CloseCart()
    {
        DisposeCart();
        // Uses the same return rule as Back from the cart page.
        Page = Catalog is null ? StorePage.Suppliers : StorePage.Catalog;
    }

    private void DisposeCatalog()
    {
        _catalogCts?.Cancel();
        // Cleared so a second DisposeCatalog does not cancel it again, and OpenSupplierAsync
        // always creates a fresh source.
        _catalogCts = null;

        if (Catalog is { } catalog)
        {
            catalog.PropertyChanged -= OnCatalogChanged;
            catalog.Dispose();
        }

        // Assigning through the generated property raises change notifications for bindings.
        Catalog = null;
    }

    private void DisposeCart()
    {
        Cart?.Dispose();
        Cart = null;
    }

    private void DisposeOrderDetail()
    {
        OrderDetail?.Dispose();
        OrderDetail = null;
    }

    private void RebuildTiles()
    {
        _tiles.Clear();

        foreach (var dto in _store.Suppliers)
        {
            // Each rebuild creates new tile view models from the current store DTOs, using the API
            // base URL.
            _tiles.Add(new SupplierTileViewModel(dto, _settings.ApiBaseUrl));
        }

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Normalises the query once for every tile; for example "  Milk " becomes "milk".
        var query = Search.Trim().ToLowerInvariant();

        Tiles.Clear();

        foreach (var tile in _tiles)
        {
            if (tile.Matches(query)) Tiles.Add(tile);
        }

        // Clearing and refilling Tiles raises collection events only, so every computed property
        // that reads the tile lists is raised explicitly.
        OnPropertyChanged(nameof(ShowInitialLoader));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasTiles));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        OnPropertyChanged(nameof(EmptyIconKey));
        OnPropertyChanged(nameof(HasAnySuppliers));
        OnPropertyChanged(nameof(SuppliersNote));
        OnPropertyChanged(nameof(ShowsSupplierLogos));
        OnPropertyChanged(nameof(SupplierSeparatorInset));
    }

    private void RebuildOrders()
    {
        Orders.Clear();

        foreach (var dto in _store.Orders)
        {
            Orders.Add(new PurchaseOrderRowViewModel(dto, _settings.ApiBaseUrl));
        }

        // Unlike suppliers, orders are copied without filtering, then their dependent properties
        // are raised.
        OnPropertyChanged(nameof(ShowOrdersLoader));
        OnPropertyChanged(nameof(IsOrdersEmpty));
        OnPropertyChanged(nameof(OrdersFooterText));
        OnPropertyChanged(nameof(HasOrders));
        OnPropertyChanged(nameof(ShowsOrderLogos));
        OnPropertyChanged(nameof(OrderSeparatorInset));
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps each store property to the computed properties built on it. Collection changes come
        // through RebuildTiles and RebuildOrders instead.
        switch (e.PropertyName)
        {
            case nameof(StoreStore.IsLoadingSuppliers):
            case nameof(StoreStore.AreSuppliersResolved):
                OnPropertyChanged(nameof(ShowInitialLoader));
                OnPropertyChanged(nameof(IsEmpty));
                break;
            case nameof(StoreStore.SuppliersError):
                OnPropertyChanged(nameof(EmptyTitle));
                OnPropertyChanged(nameof(EmptyDescription));
                OnPropertyChanged(nameof(EmptyIconKey));
                break;
            case nameof(StoreStore.IsLoadingOrders):
            case nameof(StoreStore.AreOrdersResolved):
                OnPropertyChanged(nameof(ShowOrdersLoader));
                OnPropertyChanged(nameof(IsOrdersEmpty));
                break;
            case nameof(StoreStore.OrdersError):
                OnPropertyChanged(nameof(OrdersEmptyTitle));
                OnPropertyChanged(nameof(OrdersEmptyDescription));
                OnPropertyChanged(nameof(OrdersEmptyIconKey));
                break;
            case nameof(StoreStore.CartItemsCount):
                OnPropertyChanged(nameof(IsCartShortcutVisible));
                OnPropertyChanged(nameof(CartShortcutTitle));
                OnPropertyChanged(nameof(CartItemsCount));
                break;
        }
    }

    /// <summary>
    /// Generated hook that runs after Page changes; it re-raises every property derived from the
    /// current page.
    /// </summary>
    partial void OnPageChanged(StorePage value)
    {
        OnPropertyChanged(nameof(IsSubHeaderVisible));
        OnPropertyChanged(nameof(SubHeaderTitle));
        OnPropertyChanged(nameof(IsSuppliersVisible));
        OnPropertyChanged(nameof(IsCatalogVisible));
        OnPropertyChanged(nameof(IsCartVisible));
        OnPropertyChanged(nameof(IsOrdersVisible));
        OnPropertyChanged(nameof(IsCartShortcutVisible));
        OnPropertyChanged(nameof(IsCatalogCartVisible));
    }

    /// <summary>
    /// Each change to the search text refilters the tiles right away.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));
        ApplyFilter();
    }

    private void OnCatalogChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two catalog properties feed properties of this view model.
        if (e.PropertyName == nameof(StoreCatalogViewModel.Title))
            OnPropertyChanged(nameof(SubHeaderTitle));

        if (e.PropertyName == nameof(StoreCatalogViewModel.IsCartBarVisible))
            OnPropertyChanged(nameof(IsCatalogCartVisible));
    }
}
