/*
 * Drives a cart screen from a shared StoreStore. The constructor fills Lines from the store's cart
 * lines and subscribes to CartChanged, and Dispose detaches that handler. Submitting places the
 * order through the store with the entered comment, phone and address. A returned order switches
 * the view from the cart lines to the placed-order summary, and an exception's message becomes
 * Error. Closing clears the store's cart only after an order was placed, then calls the close
 * callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Store;

/// <summary>ViewModel корзины: список позиций, сабмит и баннер успеха.</summary>
public sealed partial class StoreCartViewModel : ObservableObject, IDisposable
{
    private readonly StoreStore _store;
    private readonly string _apiBaseUrl;
    private readonly Action _onClose;

    public StoreCartViewModel(StoreStore store, string apiBaseUrl, Action onClose)
    {
        _store = store;
        _apiBaseUrl = apiBaseUrl;
        _onClose = onClose;
        // Lines already exists here because its initializer runs before the constructor body;
        // later cart changes reach this view model only through OnCartChanged.
        Rebuild();
        _store.CartChanged += OnCartChanged;
    }

    public ObservableCollection<CartLineViewModel> Lines { get; } = new();

    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _comment = string.Empty;
    [ObservableProperty] private bool _isSubmitting;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private PurchaseOrderDto? _placed;

    public bool HasError => Error is not null;
    public bool IsPlaced => Placed is not null;
    /// <summary>
    /// Once Placed is set, IsEmpty and HasLines are both false, so the cart views hide whatever
    /// Lines holds while the placed summary shows.
    /// </summary>
    public bool IsEmpty => Placed is null && Lines.Count == 0;
    public bool HasLines => Placed is null && Lines.Count > 0;
    public string SupplierName => _store.CartSupplier?.Name.Trim() ?? "Позиции";
    public string TotalFormatted => Money.RubFromKopecks(_store.CartTotal);

    public string? ShortfallText
    {
        get
        {
            if (_store.MinOrderShortfall is not { } shortfall) return null;
            return $"До минимального заказа не хватает {Money.RubFromKopecks(shortfall)}";
        }
    }

    public bool HasShortfall => ShortfallText is not null;
    public string SubmitTitle => IsSubmitting ? "Оформляем…" : "Оформить заказ";
    public string SubmitButtonTitle => IsSubmitting ? SubmitTitle : $"{SubmitTitle} · {TotalFormatted}";
    public string PositionsNote => Positions(Lines.Count);
    /// <summary>
    /// Submission is blocked while the store reports any minimum-order shortfall, even with lines
    /// present.
    /// </summary>
    public bool CanSubmit => !IsSubmitting && Lines.Count > 0 && _store.MinOrderShortfall is null;

    public string PlacedSummary =>
        Placed is { } o ? $"{PurchaseTitles.Supplier(o.Supplier?.Name)} · {Money.RubFromKopecks(o.TotalCost)}" : string.Empty;

    public string PlacedSupplierName => PurchaseTitles.Supplier(Placed?.Supplier?.Name);
    public string PlacedPositionsNote => Positions(Placed?.Items.Count ?? 0);

    /// <summary>
    /// A new row list is built on every read; it is empty when no order is placed.
    /// </summary>
    public System.Collections.Generic.List<PurchaseItemRow> PlacedLines =>
        Placed?.Items.Select(item => new PurchaseItemRow(item)).ToList() ??
        new System.Collections.Generic.List<PurchaseItemRow>();

    public string PlacedTotalFormatted => Money.RubFromKopecks(Placed?.TotalCost ?? 0);

    private static string Positions(int count) =>
        $"{count} {Plural.Pick(count, "позиция", "позиции", "позиций")}";

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // The command has no CanExecute binding, so this guard is what stops a second submit or a
        // submit below the minimum.
        if (!CanSubmit) return;
        IsSubmitting = true;
        Error = null;
        // Error is cleared before each attempt; on failure Placed keeps its previous value and the
        // cart stays visible.
        try { Placed = await _store.PlaceOrderAsync(Comment, Phone, Address); }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsSubmitting = false; }
    }

    [RelayCommand]
    private void Close()
    {
        // An unplaced cart keeps its items when the screen closes.
        if (Placed is not null) _store.ClearCart();
        _onClose();
    }

    public void Dispose() => _store.CartChanged -= OnCartChanged;

    private void OnCartChanged(object? sender, EventArgs e)
    {
        // Lines is rebuilt only when the store's count differs from it, e.g. 3 lines with one
        // removed gives 2 versus 3; an equal count leaves Lines as it is and refreshes only the
        // totals.
        if (Lines.Count != _store.CartItemsCount) Rebuild();
        NotifyTotals();
    }

    private void Rebuild()
    {
        Lines.Clear();
        foreach (var line in _store.CartLines())
            Lines.Add(new CartLineViewModel(line, _store, _apiBaseUrl));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(SupplierName));
        OnPropertyChanged(nameof(PositionsNote));
    }

    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(SubmitButtonTitle));
        OnPropertyChanged(nameof(ShortfallText));
        OnPropertyChanged(nameof(HasShortfall));
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnIsSubmittingChanged(bool value)
    {
        OnPropertyChanged(nameof(SubmitTitle));
        OnPropertyChanged(nameof(SubmitButtonTitle));
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Placed decides between the cart and placed views, so properties of both are raised here.
    /// </summary>
    partial void OnPlacedChanged(PurchaseOrderDto? value)
    {
        OnPropertyChanged(nameof(IsPlaced));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(PlacedSummary));
        OnPropertyChanged(nameof(PlacedSupplierName));
        OnPropertyChanged(nameof(PlacedPositionsNote));
        OnPropertyChanged(nameof(PlacedLines));
        OnPropertyChanged(nameof(PlacedTotalFormatted));
    }
}
