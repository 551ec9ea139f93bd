/*
 * Keeps the bindable state of the store screen: supplier tiles, an open supplier catalog with its
 * cart, and the supplier orders list, each in its own property or collection. Most fields become
 * properties through the toolkit's ObservableProperty generator. Read-only properties such as
 * EmptyTitle, EmptyDescription, ShowsSupplierLogos and HasTiles are worked out again on each read.
 * They refresh in the UI only because the setters they depend on announce them again, either
 * through NotifyPropertyChangedFor attributes or through explicit OnPropertyChanged calls. Each
 * command is built on first access and then reused.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core;
using EldeVex.Models;
using EldeVex.Services;
using EldeVex.Features.Supplies;

namespace EldeVex.Features.Store;

/// <summary>
/// Store screen: supplier tiles, a supplier's catalog with its cart, and supplier orders.
/// </summary>
public partial class StoreViewModel : ObservableObject
{
    private readonly IReadOnlyList<SupplierTileViewModel> mockTiles;
    private readonly bool useMocks;
    private readonly IStoreApi? api;
    private readonly SupplierCatalogCache? cache;
    private readonly ISupplierCatalogRepository? repository;
    private readonly Func<int, string, bool, Task>? signIn;

    private int refreshGeneration;

    private readonly OrdersListGroup workGroup;
    private readonly OrdersListGroup completedGroup;
    private IRelayCommand? backCommand;
    private IRelayCommand? openCartCommand;
    private IRelayCommand? openOrdersCommand;
    private IAsyncRelayCommand<SupplierTileViewModel>? openSupplierCommand;
    private IAsyncRelayCommand? refreshOrdersCommand;
    private IImageAssetLoader? imageLoader;
    private bool isOrdersVisible;

    [ObservableProperty]
    private string? loadErrorText;

    /// <summary>Полоска тянет данные с сервера (первый запуск без кэша или обновление).</summary>
    [ObservableProperty]
    private bool isLoadSpinnerVisible;

    /// <summary>Прямо сейчас идёт сетевая загрузка списка постачальников.</summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>Полноэкранный лоадер — только пока на экране ещё нечего показывать.</summary>
    [ObservableProperty]
    private bool isInitialLoading;

    /// <summary>Плитки — из кэша либо уже из сети.</summary>
    [ObservableProperty]
    private bool isContentVisible;

    [ObservableProperty]
    private int badge;

    [ObservableProperty]
    private bool isBadgeVisible;

    [ObservableProperty]
    private bool isRefreshEnabled = true;

    /// <summary>True once the supplier list has been fully processed (loaded, or gave up on failure).</summary>
    [ObservableProperty]
    private bool catalogResolved;

    [ObservableProperty]
    private bool isNetworkExchangeEnabled;

    /// <summary>True when the loaded supplier list contains at least one network supplier.</summary>
    [ObservableProperty]
    private bool hasNetworkSuppliers;

    [ObservableProperty]
    private bool isNetworkGateBusy;

    [ObservableProperty]
    private bool isSupplyOrderedEnabled;

    [ObservableProperty]
    private bool isDeviceInactive;

    /// <summary>
    /// A plain field-backed property: assigning it raises no PropertyChanged, so a binding will not
    /// notice a later assignment.
    /// </summary>
    public IImageAssetLoader? ImageLoader
    {
        get => imageLoader;
        set => imageLoader = value;
    }

    [ObservableProperty]
    private ObservableCollection<SupplierTileViewModel> tiles = [];

    /// <summary>Order list — its own collection, never mixed with <see cref="Tiles"/>.</summary>
    [ObservableProperty]
    private ObservableCollection<SupplierOrderTileViewModel> orders = [];

    [ObservableProperty]
    private bool isOrderTabActive;

    [ObservableProperty]
    private bool isOrdersLoading;

    [ObservableProperty]
    private bool isOrdersRefreshing;

    [ObservableProperty]
    private bool hasOrdersLoadedOnce;

    [ObservableProperty]
    private bool isOrdersEmpty;

    [ObservableProperty]
    private bool isOrdersLoadError;

    [ObservableProperty]
    private bool isOrderMutating;

    [ObservableProperty]
    private bool showWentButton;

    [ObservableProperty]
    private bool showGaveButton;

    [ObservableProperty]
    private bool showDiscountButton;

    [ObservableProperty]
    private byte[]? orderQrSection;

    [ObservableProperty]
    private bool isOrderQrSectionVisible;

    [ObservableProperty]
    private DeliveryArrivalViewModel? deliveryNotice;

    [ObservableProperty]
    private int orderTimerTick;

    [ObservableProperty]
    private string? orderPayQrText;

    [ObservableProperty]
    private bool showOrderDocsButton;

    [ObservableProperty]
    private bool showCancelOrderButton;

    [ObservableProperty]
    private bool showReturnButton;

    [ObservableProperty]
    private bool showDeleteOrderButton;

    [ObservableProperty]
    private bool showRetryButton;

    [ObservableProperty]
    private bool isOrderSubmitting;

    [ObservableProperty]
    private bool showOrderQr;

    [ObservableProperty]
    private bool showSupplierQr;

    [ObservableProperty]
    private bool isVolumeMode;

    [ObservableProperty]
    private byte[]? supplyQrSection;

    [ObservableProperty]
    private byte[]? supplyQrZoomSource;

    [ObservableProperty]
    private bool isSupplyQrVisible;

    [ObservableProperty]
    private bool isNetworkSupplier;

    [ObservableProperty]
    private bool showShowPricesButton;

    public bool IsOrdersVisible
    {
        get => isOrdersVisible;
        private set
        {
            // SetProperty returns true only when the value really changes. ShowsOrdersContent and
            // ShowsSupplierLogos read the backing field directly, so they must be announced here
            // or bindings on them keep the old value. Setting the same value twice raises nothing.
            if (SetProperty(ref isOrdersVisible, value))
            {
                OnPropertyChanged(nameof(ShowsOrdersContent));
                OnPropertyChanged(nameof(ShowsSupplierLogos));
            }
        }
    }

    [ObservableProperty]
    private bool isSuppliersVisible;

    /// <summary>
    /// Replacing the catalog announces again every computed property that reads it. Logos show only
    /// when Catalog is null and the orders view is hidden: opening a supplier (non-null catalog)
    /// hides them even while orders are hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCatalogVisible))]
    [NotifyPropertyChangedFor(nameof(IsCatalogCartVisible))]
    [NotifyPropertyChangedFor(nameof(ShowsSupplierLogos))]
    [NotifyPropertyChangedFor(nameof(CartItemsCount))]
    private StoreCatalogViewModel? catalog;

    public bool IsCatalogVisible => Catalog is not null;

    public bool ShowsOrdersContent => isOrdersVisible;

    /// <summary>Logos show only on the supplier tiles grid — never on the
    /// supplier catalog, the cart or the orders screen.</summary>
    public bool ShowsSupplierLogos => !isOrdersVisible && Catalog is null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertedSignSafe))]
    private string? convertedSign;

    /// <summary>
    /// Not observable: replacing Cart raises no notification, so IsCartVisible and
    /// IsCatalogCartVisible refresh only when something else announces them, such as a Catalog
    /// change. The null! initializer leaves it null despite the non-nullable type, which is why
    /// IsCartVisible can be false.
    /// </summary>
    public StoreCartViewModel Cart { get; set; } = null!;

    public bool IsCartVisible => Cart is not null;

    /// <summary>
    /// Counts only tiles whose Visible flag is set. If every tile is filtered out, HasTiles is
    /// false while HasAnySuppliers stays true. Both are announced again when IsEmpty changes, and
    /// HasTiles also when SupplierSeparatorInset changes.
    /// </summary>
    public bool HasTiles => Tiles.Any(tile => tile.Visible);

    public bool HasAnySuppliers => Tiles.Count > 0;

    [ObservableProperty]
    private bool isOwnNetworkEnabled;

    [ObservableProperty]
    private bool isSubscriptionStale;

    /// <summary>
    /// The first matching case wins, so a load error overrides the order tab: LoadErrorText set
    /// while on the order tab still shows the failure title.
    /// </summary>
    public string EmptyTitle =>
        LoadErrorText is not null ? "Не вдалося завантажити" :
        IsOrderTabActive ? "Замовлень немає" : "Постачальників немає";

    /// <summary>
    /// Checked in this order: error text, order tab, stale subscription, own network enabled, then
    /// the formatted empty state when either view permission holds, then the suppliers-visible
    /// line. With none of these it returns a single space, not an empty string.
    /// </summary>
    public string EmptyDescription =>
        LoadErrorText is not null ? LoadErrorText :
        IsOrderTabActive ? "Тут буде порожньо, якщо ресторан виконує взагалі усі замовлення." :
        IsSubscriptionStale ? "Дружина ресторану цього планшета вимагає доступу до інтернету, щоб увійти в чинність." :
        IsOwnNetworkEnabled ? "У ресторану доки не створено жодної дружини. Дружина ресторану дозволяє замовляти у своїх постачальників, а також обмінюватися своїми постачальниками з іншими враховуючи пільговий доступ до інших постачальників." :
        HasView ? Format.EmptyState(LocationName, "постачальники", IsBrowsing) :
        isSuppliersVisible ? "Сьогодні без плану, з яким можна переглядати постачальників." : " ";

    /// <summary>
    /// True when either product groups or inventories may be viewed. It feeds both EmptyDescription
    /// and EmptyIconKey.
    /// </summary>
    private bool HasView => IsProductGroupsAllowed || IsInventoriesAllowed;

    /// <summary>
    /// Empty unless browsing. It is announced again by ApplyBrowsing and by changes to IsEmpty.
    /// </summary>
    public string SuppliersNote => IsBrowsing ? "Натисніть на постачальника, щоб побачити його продукцію" : "";

    /// <summary>
    /// NoRibbon is chosen only when the list is empty and neither a view permission nor the
    /// suppliers flag holds. A non-empty list always gets EmptyState.
    /// </summary>
    public string EmptyIconKey =>
        IsEmpty
            ? (HasView || isSuppliersVisible ? AppIconKeys.EmptyState : AppIconKeys.NoRibbon)
            : AppIconKeys.EmptyState;

    /// <summary>Full-screen loader for the initial load.</summary>
    [ObservableProperty]
    private bool showInitialLoader;

    /// <summary>True when the catalog is fully loaded and has no tiles.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTiles))]
    [NotifyPropertyChangedFor(nameof(EmptyIconKey))]
    [NotifyPropertyChangedFor(nameof(EmptyTitle))]
    [NotifyPropertyChangedFor(nameof(EmptyDescription))]
    [NotifyPropertyChangedFor(nameof(SuppliersNote))]
    [NotifyPropertyChangedFor(nameof(HasAnySuppliers))]
    private bool isEmpty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTiles))]
    private double supplierSeparatorInset;

    /// <summary>The store-wide supplier search field.</summary>
    [ObservableProperty]
    private string search = "";

    public StoreFilterControlViewModel SupplierFilter { get; }

    public SupplierQrCardViewModel SupplierQr { get; }

    public StoreMonsterViewModel Monster { get; }

    /// <summary>
    /// Hands off to the overload that takes a collection, passing an empty one.
    /// </summary>
    public StoreViewModel()
        : this([])
    {
    }

    /// <summary>
    /// IsBrowsing has no setter. ApplyBrowsing changes this field and also passes the value on to
    /// the tiles.
    /// </summary>
    private bool isBrowsing;

    /// <summary>True when the cashier can browse suppliers; off → the tiles hide prices and the phone line.</summary>
    public bool IsBrowsing => isBrowsing;

    public void ApplyBrowsing(bool value)
    {
        // Nothing happens when the value is unchanged. On a change, the three texts that read
        // IsBrowsing are announced again so their bindings pick up the new value.
        if (SetProperty(ref isBrowsing, value))
        {
            OnPropertyChanged(nameof(SuppliersNote));
            OnPropertyChanged(nameof(EmptyDescription));
            OnPropertyChanged(nameof(EmptyIconKey));
            // Only tiles already in Tiles get the value. A tile added afterwards keeps its own
            // flag until it is set separately.
            foreach (var tile in Tiles)
            {
                tile.ApplyBrowsing(value);
            }
        }
    }

    /// <summary>Open subheader while in catalog/cart, else null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubHeaderVisible))]
    private string? subHeaderTitle;

    /// <summary>Back from catalog/cart one level up.</summary>
    public IRelayCommand BackCommand => backCommand ??= new RelayCommand(Back);

    public bool IsSubHeaderVisible => SubHeaderTitle is not null;

    /// <summary>True when a catalog is open but the cart hasn't been opened yet.</summary>
    public bool IsCatalogCartVisible => Catalog is not null && Cart is null;

    public IRelayCommand OpenCartCommand => openCartCommand ??= new RelayCommand(OpenCart);

    /// <summary>
    /// Zero while no catalog is open. It is announced again only when Catalog is replaced.
    /// </summary>
    public int CartItemsCount => Catalog?.CartCount ?? 0;

    /// <summary>
    /// Like the other commands, it is created once with ??= on first read and then reused, so
    /// repeated bindings get the same instance. It receives the tapped tile as its parameter.
    /// </summary>
    public IAsyncRelayCommand<SupplierTileViewModel> OpenSupplierCommand =>
        openSupplierCommand ??= new AsyncRelayCommand<SupplierTileViewModel>(OpenSupplierAsync);

    public IRelayCommand OpenOrdersCommand => openOrdersCommand ??= new RelayCommand(OpenOrders);

    /// <summary>
    /// An AsyncRelayCommand, which by default reports that it cannot execute while a previous run
    /// is still in progress.
    /// </summary>
    public IAsyncRelayCommand RefreshOrdersCommand => refreshOrdersCommand ??= new AsyncRelayCommand(RefreshOrdersAsync);
}
