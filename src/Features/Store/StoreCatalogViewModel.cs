/*
 * Drives the catalog screen for one supplier: it loads the supplier detail through the store,
 * builds one product view model per product, and exposes category chips, the visible product list
 * and grouped sections for binding. LoadAsync fetches the detail and hands it to Apply. Apply
 * rebuilds the product lists, restores the previously selected chip if it still exists, and calls
 * FillProducts, which selecting a chip also calls. Header facts are recomputed from Supplier on
 * each read. Cart bar properties are re-raised whenever the store signals a cart change, and
 * Dispose unsubscribes and disposes the product view models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Store;

// Экран одного поставщика: шапка, горизонтальные категории и разделы
// каталога с карточками товаров.
public sealed partial class StoreCatalogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Id of the synthetic chip added first in Apply; FillProducts treats it as showing every
    /// product instead of looking up _byCategory.
    /// </summary>
    private const string AllCategoryId = "all";

    private readonly StoreStore _store;
    private readonly string _apiBaseUrl;
    private readonly Action<StoreProductViewModel> _openProduct;
    private readonly Action _openCart;
    /// <summary>
    /// Products per category id with ordinal keys; together with _all it holds the view models
    /// created in Apply, which are disposed before each rebuild and in Dispose.
    /// </summary>
    private readonly Dictionary<string, List<StoreProductViewModel>> _byCategory = new(StringComparer.Ordinal);
    /// <summary>
    /// Every product in the order the categories arrived; the source for the "all" chip and for
    /// ShowsProductImages.
    /// </summary>
    private readonly List<StoreProductViewModel> _all = [];
    /// <summary>
    /// Replaced on each reload after cancelling the previous token; Dispose also cancels it.
    /// </summary>
    private CancellationTokenSource? _reloadCts;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInitialLoading))]
    [NotifyPropertyChangedFor(nameof(ShowErrorState))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(ShowErrorState))]
    private string? _error;

    /// <summary>
    /// Stays null until an answer with a supplier arrives; each listed derived property is raised
    /// when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInitialLoading))]
    [NotifyPropertyChangedFor(nameof(ShowErrorState))]
    [NotifyPropertyChangedFor(nameof(HasContent))]
    [NotifyPropertyChangedFor(nameof(IsCategoryEmpty))]
    [NotifyPropertyChangedFor(nameof(LogoUrl))]
    [NotifyPropertyChangedFor(nameof(SupplierName))]
    [NotifyPropertyChangedFor(nameof(City))]
    [NotifyPropertyChangedFor(nameof(HasCity))]
    [NotifyPropertyChangedFor(nameof(PaymentTermsText))]
    [NotifyPropertyChangedFor(nameof(Description))]
    [NotifyPropertyChangedFor(nameof(HasDescription))]
    [NotifyPropertyChangedFor(nameof(Metrics))]
    [NotifyPropertyChangedFor(nameof(HasMetrics))]
    [NotifyPropertyChangedFor(nameof(Terms))]
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    private StoreSupplierProfileDto? _supplier;

    public StoreCatalogViewModel(
        string supplierId,
        string fallbackName,
        StoreStore store,
        string apiBaseUrl,
        Action<StoreProductViewModel> openProduct,
        Action openCart)
    {
        SupplierId = supplierId;
        _title = fallbackName;
        _store = store;
        _apiBaseUrl = apiBaseUrl;
        _openProduct = openProduct;
        _openCart = openCart;
        // The store keeps a reference to this handler until Dispose removes it.
        _store.CartChanged += OnCartChanged;
    }

    public string SupplierId { get; }

    public ObservableCollection<CategoryChipViewModel> Categories { get; } = new();
    public ObservableCollection<StoreProductViewModel> Products { get; } = new();

    /// <summary>
    /// The bar needs the "all" chip plus at least two real categories; with one category Count is 2
    /// and the bar would only repeat that category.
    /// </summary>
    public bool HasCategoryBar => Categories.Count > 2;

    /// <summary>
    /// Scans the whole catalog on each read, so thumbnails are decided for all groups at once, not
    /// per category.
    /// </summary>
    public bool ShowsProductImages => _all.Any(product => product.HasImage);

    public ObservableCollection<CatalogGroupViewModel> Groups { get; } = new();
    private readonly List<(string Id, string Name)> _groupOrder = new();

    public List<FactItem> Terms => BuildTerms(Supplier);

    public bool HasLogo => LogoUrl is not null;

    public bool HasError => Error is not null;

    /// <summary>
    /// The full error screen appears only when nothing has loaded yet and no load is running; a
    /// failed reload keeps content visible.
    /// </summary>
    public bool ShowErrorState => Error is not null && Supplier is null && !IsLoading;

    public bool IsInitialLoading => IsLoading && Supplier is null;

    public bool HasContent => Supplier is not null;

    /// <summary>
    /// True when a supplier is loaded but the selected chip yields no products, including an
    /// unknown category id.
    /// </summary>
    public bool IsCategoryEmpty => Supplier is not null && Products.Count == 0;

    public Uri? LogoUrl => RemoteUrl.Resolve(Supplier?.LogoUrl, _apiBaseUrl);

    /// <summary>
    /// Falls back to the fallback name given at construction until a supplier arrives.
    /// </summary>
    public string SupplierName => Supplier?.Name.Trim() ?? Title;

    public string? City =>
        !string.IsNullOrWhiteSpace(Supplier?.City) ? Supplier!.City!.Trim() : null;

    public bool HasCity => City is not null;

    public string PaymentTermsText => StoreFormat.PaymentTerms(Supplier?.PaymentTerms);

    public string? Description =>
        !string.IsNullOrWhiteSpace(Supplier?.Description) ? Supplier!.Description!.Trim() : null;

    public bool HasDescription => Description is not null;

    public List<FactItem> Metrics => BuildMetrics(Supplier);

    /// <summary>
    /// Builds the metrics list again just to count it.
    /// </summary>
    public bool HasMetrics => Metrics.Count > 0;

    /// <summary>
    /// The bar shows only when the cart has items and they belong to this supplier.
    /// </summary>
    public bool IsCartBarVisible =>
        _store.CartItemsCount > 0 && _store.CartSupplier?.Id == SupplierId;

    public string CartTitle => $"Корзина · {_store.CartItemsCount}";

    /// <summary>
    /// CartTotal is held in kopecks and formatted as rubles.
    /// </summary>
    public string CartTotalText => Money.RubFromKopecks(_store.CartTotal);

    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            var detail = await _store.CatalogAsync(SupplierId, ct);
            // A failed reload leaves Error set but keeps the previous Supplier. HasError shows
            // while ShowErrorState stays false because content is still present. Cleared before
            // Apply, which sets "Поставщик недоступен" itself when the answer has no supplier.
            Error = null;
            Apply(detail);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the message is kept; Supplier and the product lists from the last good load
            // stay in place.
            Error = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ReloadAsync()
    {
        // An earlier load still awaiting the store receives a cancelled token; LoadAsync swallows
        // that cancellation without touching Error.
        _reloadCts?.Cancel();
        _reloadCts = new CancellationTokenSource();
        return LoadAsync(_reloadCts.Token);
    }

    [RelayCommand]
    private void SelectCategory(CategoryChipViewModel chip)
    {
        // A null chip or the already selected chip is ignored, which avoids clearing and refilling
        // Products needlessly.
        if (chip is null || chip.IsSelected)
        {
            return;
        }
        foreach (var item in Categories)
        {
            // Leaves exactly one chip selected.
            item.IsSelected = ReferenceEquals(item, chip);
        }
        FillProducts(chip.Id);
    }

    [RelayCommand]
    private void OpenCart() => _openCart();

    public void Dispose()
    {
        _reloadCts?.Cancel();
        _store.CartChanged -= OnCartChanged;
        foreach (var product in _all)
        {
            product.Dispose();
        }
    }

    private void Apply(StoreSupplierDetailDto detail)
    {
        // Without a supplier the previous lists, chips and Supplier are left untouched, and only
        // the error is set.
        if (detail.Supplier is not { } profile)
        {
            Error = "Поставщик недоступен";
            return;
        }
        // The old view models are disposed before the lists are cleared, because new ones replace
        // them below.
        foreach (var product in _all)
        {
            product.Dispose();
        }
        _all.Clear();
        _byCategory.Clear();
        _groupOrder.Clear();
        foreach (var group in detail.Categories)
        {
            var list = group.Products
                .Select(product => new StoreProductViewModel(
                    product, profile, _store, _apiBaseUrl, _openProduct))
                .ToList();
            _byCategory[group.Id] = list;
            _all.AddRange(list);
            _groupOrder.Add((group.Id, group.Name));
        }

        // Setting Supplier raises the header properties declared on the field.
        Supplier = profile;
        Title = profile.Name.Trim();

        // Read before Categories is cleared so a reload keeps the user's choice. For example, if
        // "milk" was selected and the new answer has no "milk", the lookup below falls back to
        // Categories[0], the "all" chip.
        var previous = Categories.FirstOrDefault(chip => chip.IsSelected)?.Id ?? AllCategoryId;
        Categories.Clear();
        Categories.Add(new CategoryChipViewModel(AllCategoryId, "Все"));
        foreach (var group in detail.Categories)
        {
            Categories.Add(new CategoryChipViewModel(group.Id, group.Name));
        }
        var chip = Categories.FirstOrDefault(item => item.Id == previous) ?? Categories[0];
        chip.IsSelected = true;
        // Products and Groups are refilled for the restored chip.
        FillProducts(chip.Id);
    }

    private void FillProducts(string categoryId)
    {
        Products.Clear();
        var source = categoryId == AllCategoryId
            ? _all
            : _byCategory.TryGetValue(categoryId, out var list)
                ? list
                : new List<StoreProductViewModel>();
        foreach (var product in source)
        {
            Products.Add(product);
        }

        Groups.Clear();
        // One inset is used for every group, taken from whether any product in the whole catalog
        // has an image.
        var inset = ShowsProductImages ? CatalogGroupViewModel.ThumbnailInset : 0;
        foreach (var (groupId, groupName) in _groupOrder)
        {
            // A specific chip keeps only its own group; the "all" chip keeps every group in server
            // order.
            if (categoryId != AllCategoryId && groupId != categoryId)
            {
                continue;
            }
            // Empty groups are skipped so that no header with a count of 0 appears.
            if (!_byCategory.TryGetValue(groupId, out var groupProducts) || groupProducts.Count == 0)
            {
                continue;
            }
            Groups.Add(new CatalogGroupViewModel(groupName, groupProducts, inset));
        }

        // These computed properties read Products, Categories and _all, which raise no property
        // change of their own, so they are raised here.
        OnPropertyChanged(nameof(IsCategoryEmpty));
        OnPropertyChanged(nameof(HasCategoryBar));
        OnPropertyChanged(nameof(ShowsProductImages));
    }

    /// <summary>
    /// Re-raises the cart bar properties, which read live values from the store.
    /// </summary>
    private void OnCartChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsCartBarVisible));
        OnPropertyChanged(nameof(CartTitle));
        OnPropertyChanged(nameof(CartTotalText));
    }

    // Условия поставки и доставки — строки таблицы с разделителями;
    // пустые факты выкидываются.
    private static List<FactItem> BuildTerms(StoreSupplierProfileDto? supplier)
    {
        // The capacity matches the five possible rows.
        var rows = new List<FactItem>(5);
        if (supplier is null)
        {
            return rows;
        }

        // The pattern excludes both null and zero, so a zero minimum order adds no row.
        if (supplier.MinOrderAmount is > 0)
        {
            rows.Add(new FactItem("Минимальный заказ", Money.RubFromKopecks(supplier.MinOrderAmount.Value)));
        }
        if (supplier.FreeDeliveryFrom is > 0)
        {
            rows.Add(new FactItem(
                "Бесплатная доставка",
                "от " + Money.RubFromKopecks(supplier.FreeDeliveryFrom.Value)));
        }
        if (!string.IsNullOrWhiteSpace(supplier.DeliverySchedule))
        {
            rows.Add(new FactItem("Доставка", supplier.DeliverySchedule.Trim()));
        }
        // The payment row is always added; StoreFormat.PaymentTerms receives the value even when
        // it is null.
        rows.Add(new FactItem("Оплата", StoreFormat.PaymentTerms(supplier.PaymentTerms)));
        if (!string.IsNullOrWhiteSpace(supplier.City))
        {
            rows.Add(new FactItem("Город", supplier.City.Trim()));
        }
        return rows;
    }

    /// <summary>
    /// A shorter variant of BuildTerms for the header. It has up to three items and omits payment
    /// and city, so HasMetrics is false when none of the three values is set.
    /// </summary>
    private static List<FactItem> BuildMetrics(StoreSupplierProfileDto? supplier)
    {
        var metrics = new List<FactItem>(3);
        if (supplier is null)
        {
            return metrics;
        }
        if (supplier.MinOrderAmount is > 0)
        {
            metrics.Add(new FactItem("Мин. заказ", Money.RubFromKopecks(supplier.MinOrderAmount.Value)));
        }
        if (supplier.FreeDeliveryFrom is > 0)
        {
            metrics.Add(new FactItem("Бесплатно от", Money.RubFromKopecks(supplier.FreeDeliveryFrom.Value)));
        }
        if (!string.IsNullOrWhiteSpace(supplier.DeliverySchedule))
        {
            metrics.Add(new FactItem("Доставка", supplier.DeliverySchedule.Trim()));
        }
        return metrics;
    }
}

public sealed partial class CategoryChipViewModel : ObservableObject
{
    public CategoryChipViewModel(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }
    public string Title { get; }

    /// <summary>
    /// Set by SelectCategory and by Apply when restoring the selection after a reload.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

// Раздел каталога: заголовок с количеством и карточки товаров.
// Отступ разделителей равен полоске миниатюры, когда у товаров есть фото.
public sealed class CatalogGroupViewModel
{
    // Ширина полоски миниатюры плюс зазор до названия.
    public const double ThumbnailInset = 68d;

    public CatalogGroupViewModel(
        string title,
        IReadOnlyList<StoreProductViewModel> products,
        double separatorInset)
    {
        Title = title;
        // The header note is the product count in invariant culture; for example, 12 products give
        // "12".
        Note = products.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Products = products;
        SeparatorInset = separatorInset;
    }

    public string Title { get; }
    public string Note { get; }
    public IReadOnlyList<StoreProductViewModel> Products { get; }
    public double SeparatorInset { get; }
    /// <summary>
    /// Thumbnails show when the inset is positive, that is, when FillProducts passed ThumbnailInset
    /// rather than 0.
    /// </summary>
    public bool ShowsThumbnails => SeparatorInset > 0;
}
