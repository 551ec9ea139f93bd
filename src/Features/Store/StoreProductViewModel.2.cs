/*
 * Holds one catalog product's display data, which is fixed once the constructor runs, plus one
 * changing value: the cart quantity. Setting Qty fills in the cart label and the line total from
 * Price. The quantity command and the optional change callback are stored for the view and the
 * owning catalog to call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Features.Supplies;

namespace EldeVex.Features.Store;

/// <summary>
/// One product cell of a supplier catalog. QtyCommand is the quantity sheet opener.
/// </summary>
public partial class StoreProductViewModel : ObservableObject
{
    /// <summary>
    /// A fresh 32-hex-digit GUID with no hyphens for each instance, so two view models for the same
    /// ProductId still get different keys.
    /// </summary>
    public string Key { get; } = Guid.NewGuid().ToString("N");
    public int ProductGroupId { get; }
    public int ProductId { get; }
    public string SupplierName { get; }
    public string Title { get; }
    public string UnitText { get; }
    public string BrandText { get; }
    public string? ImageUrl { get; }
    public bool HasImage { get; }
    public decimal Price { get; }
    public string UnitOfMeasure { get; }
    public string VolumeText { get; }
    public string SizeClass { get; }
    public int SizeKegs { get; }
    public bool ImpersonalOrder { get; }
    public string PricePerUnitText { get; }
    public List<FactItem> Facts { get; }
    public bool HasDescription { get; }
    public string? Description { get; }
    public string? PriceListId { get; }
    public Action<StoreProductViewModel>? QtyChanged { get; }

    /// <summary>
    /// Stores every argument as given; none is checked or copied, so Facts shares the caller's
    /// list.
    /// </summary>
    public StoreProductViewModel(
        int productGroupId,
        int productId,
        string? priceListId,
        string supplierName,
        string title,
        string unitText,
        string brandText,
        string? imageUrl,
        bool hasImage,
        decimal price,
        string unitOfMeasure,
        string volumeText,
        string sizeClass,
        int sizeKegs,
        bool impersonalOrder,
        string pricePerUnitText,
        List<FactItem> facts,
        bool hasDescription,
        string? description,
        IRelayCommand<StoreProductViewModel> qtyCommand,
        Action<StoreProductViewModel>? qtyChanged = null)
    {
        ProductGroupId = productGroupId;
        ProductId = productId;
        PriceListId = priceListId;
        SupplierName = supplierName;
        Title = title;
        UnitText = unitText;
        BrandText = brandText;
        ImageUrl = imageUrl;
        HasImage = hasImage;
        Price = price;
        UnitOfMeasure = unitOfMeasure;
        VolumeText = volumeText;
        SizeClass = sizeClass;
        SizeKegs = sizeKegs;
        ImpersonalOrder = impersonalOrder;
        PricePerUnitText = pricePerUnitText;
        Facts = facts;
        HasDescription = hasDescription;
        Description = description;
        QtyCommand = qtyCommand;
        QtyChanged = qtyChanged;
    }

    /// <summary>The product quantity in its product group's cart (0 = not in cart).</summary>
    [ObservableProperty]
    private int qty;

    [ObservableProperty]
    private string cartQtyText = "";

    [ObservableProperty]
    private string lineTotalText = "";

    /// <summary>
    /// Runs after each real change to Qty. It keeps both texts in step with the quantity, so they
    /// never need to be set by hand.
    /// </summary>
    partial void OnQtyChanged(int value)
    {
        // Only a positive quantity produces a label; zero or a negative value clears it.
        CartQtyText = value > 0 ? $"{value} в корзине" : "";
        // The total is Price times quantity before formatting: Price 12.50 with Qty 3 formats
        // 37.50. Any value that is not positive gives an empty string.
        LineTotalText = value > 0 ? $"Итого: {global::EldeVex.Features.Supplies.PriceText.Format(Price * value)} грн" : "";
    }

    /// <summary>
    /// Set only in the constructor and handed in by the owner, so every product in one catalog can
    /// share a single command that receives the tapped product.
    /// </summary>
    public IRelayCommand<StoreProductViewModel> QtyCommand { get; }
}
