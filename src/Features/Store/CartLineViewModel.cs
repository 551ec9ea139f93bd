/*
 * Shows one cart line for binding: product fields are fixed at construction, while quantity and
 * everything derived from it are read from the shared store on each get. The step commands update
 * the store, then raise change notifications so views re-read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Services;

namespace EldeVex.Features.Store;

public sealed partial class CartLineViewModel : ObservableObject
{
    private readonly StoreStore _store;
    private readonly int _price;

    public CartLineViewModel(CartLine line, StoreStore store, string apiBaseUrl)
    {
        _store = store;
        _price = line.Product.Price;
        ProductId = line.Product.Id;
        Name = line.Product.Name.Trim();
        Unit = line.Product.Unit;
        ImageUrl = RemoteUrl.Resolve(line.Product.ImageUrl, apiBaseUrl);
        PriceText = $"{Money.RubFromKopecks(line.Product.Price)} / {line.Product.Unit}";
    }

    public string ProductId { get; }
    public string Name { get; }
    public string Unit { get; }
    public Uri? ImageUrl { get; }
    public string PriceText { get; }

    /// <summary>
    /// Nothing is cached here, so the store stays the only holder of the quantity.
    /// </summary>
    public decimal Qty => _store.QtyFor(ProductId);
    public string QtyText => StoreFormat.Qty(Qty);
    public string LineTotalText => Money.RubFromKopecks(LineTotal);

    public string Detail => $"{QtyText} {Unit} × {Money.RubFromKopecks(_price)}";
    /// <summary>
    /// Fractional quantities are rounded half away from zero, so a Qty of 2.5 shows as 3.
    /// </summary>
    public int StepperQuantity => (int)Math.Round(Qty, MidpointRounding.AwayFromZero);

    /// <summary>
    /// For example, 12345 × 0.5 = 6172.5 becomes 6173.
    /// </summary>
    private int LineTotal => (int)decimal.Round(_price * Qty, MidpointRounding.AwayFromZero);

    [RelayCommand]
    private void Increment()
    {
        _store.Increment(ProductId, 1m);
        Refresh();
    }

    [RelayCommand]
    private void Decrement()
    {
        _store.Decrement(ProductId, 1m);
        Refresh();
    }

    [RelayCommand]
    private void Remove() => _store.Remove(ProductId);

    /// <summary>
    /// This must name every property computed from Qty, or views keep showing stale values.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Qty));
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(LineTotalText));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(StepperQuantity));
    }
}
