/*
 * Wraps one supplier product for display in the store. The constructor precomputes fixed texts,
 * image addresses, chips and facts from the product and supplier DTOs, while every cart-related
 * property reads the current quantity live from the shared StoreStore. The commands change the
 * cart by one unit in that store, and Open passes this instance to the creator's callback. Because
 * the quantity lives in the store, the constructor subscribes to CartChanged, and Dispose must be
 * called to drop that subscription.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Store;

/// <summary>
/// Товар у поставщика.
/// </summary>
public sealed partial class StoreProductViewModel : ObservableObject, IDisposable
{
    private readonly StoreStore _store;
    private readonly StoreSupplierProfileDto _supplier;
    private readonly Action<StoreProductViewModel> _open;

    public StoreProductViewModel(
        StoreProductDto product,
        StoreSupplierProfileDto supplier,
        StoreStore store,
        string? apiBaseUrl,
        Action<StoreProductViewModel> open)
    {
        Product = product;
        _supplier = supplier;
        _store = store;
        _open = open;

        Name = product.Name.Trim();
        ImageUrl = RemoteUrl.Resolve(product.ImageUrl, apiBaseUrl);
        PriceText = Money.RubFromKopecks(product.Price);
        UnitText = "/ " + product.Unit;
        PackText = string.IsNullOrWhiteSpace(product.PackSize) ? null : "Упаковка: " + product.PackSize.Trim();
        Description = string.IsNullOrWhiteSpace(product.Description) ? null : product.Description.Trim();
        Chips = BuildChips(product);
        Facts = BuildFacts(product, supplier);

        SupplierName = supplier.Name.Trim();
        SupplierLogoUrl = RemoteUrl.Resolve(supplier.LogoUrl, apiBaseUrl);
        SupplierSubtitle = BuildSupplierSubtitle(supplier);
        // The subscription is made only after every field is set, because the handler and the
        // properties it announces read them.
        _store.CartChanged += OnCartChanged;
    }

    public StoreProductDto Product { get; }
    public string Id => Product.Id;
    public string Name { get; }
    public Uri? ImageUrl { get; }
    public string PriceText { get; }
    public string UnitText { get; }
    public string? PackText { get; }
    public bool HasPack => PackText != null;
    public string? Description { get; }
    public bool HasDescription => Description != null;
    public List<string> Chips { get; }
    public string SupplierName { get; }
    public Uri? SupplierLogoUrl { get; }
    public string SupplierSubtitle { get; }

    /// <summary>Строка фасовки под названием.</summary>
    public string? PackCaption => string.IsNullOrWhiteSpace(Product.PackSize) ? null : Product.PackSize.Trim();

    /// <summary>"/шт" — суффикс к цене.</summary>
    public string UnitSuffix => "/" + Product.Unit;

    /// <summary>Полное «за шт».</summary>
    public string PricePerUnitText => " за " + Product.Unit;

    public bool HasImage => ImageUrl != null;
    public List<FactItem> Facts { get; }

    /// <summary>
    /// Nothing is cached here: each read asks the store, which is why OnCartChanged must announce
    /// this property and everything derived from it.
    /// </summary>
    public decimal Qty => _store.QtyFor(Product.Id);

    /// <summary>Целочисленное количество для степпера.</summary>
    public int StepperQuantity =>
        (int)Math.Round(Qty, MidpointRounding.AwayFromZero);

    public string CartQtyText => "В корзине · " + QtyText + " " + Product.Unit;
    public string LineTotalText => Money.RubFromKopecks(LineTotal);
    public string QtyText => StoreFormat.Qty(Qty);
    /// <summary>Нет позиции — только «В корзину».</summary>
    public bool IsAddVisible => Qty <= 0;
    /// <summary>Есть позиция — только степпер.</summary>
    public bool IsStepperVisible => Qty > 0;

    public string CartSummary =>
        $"{QtyText} {Product.Unit} · {Money.RubFromKopecks(LineTotal)}";

    /// <summary>
    /// The price is multiplied by the quantity and rounded half away from zero before the int cast.
    /// For example, a price of 12345 with a quantity of 1.5 gives 18517.5, which becomes 18518. The
    /// explicit decimal-to-int cast throws OverflowException if the result is outside the int
    /// range.
    /// </summary>
    private int LineTotal =>
        (int)decimal.Round(Product.Price * Qty, MidpointRounding.AwayFromZero);

    [RelayCommand]
    private void Add() => _store.Add(Product, _supplier, 1m);

    [RelayCommand]
    private void Increment() => _store.Increment(Product.Id, 1m);

    [RelayCommand]
    private void Decrement() => _store.Decrement(Product.Id, 1m);

    [RelayCommand]
    private void Open() => _open(this);

    /// <summary>
    /// Without this call, the store's event keeps a reference to this instance and keeps raising
    /// its notifications after the view is gone.
    /// </summary>
    public void Dispose() => _store.CartChanged -= OnCartChanged;

    /// <summary>
    /// Lists the properties whose values depend on the cart quantity. A new cart-derived property
    /// must be added here, or its bindings will not refresh.
    /// </summary>
    private void OnCartChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Qty));
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(IsAddVisible));
        OnPropertyChanged(nameof(IsStepperVisible));
        OnPropertyChanged(nameof(CartSummary));
        OnPropertyChanged(nameof(StepperQuantity));
        OnPropertyChanged(nameof(CartQtyText));
        OnPropertyChanged(nameof(LineTotalText));
    }

    private static List<string> BuildChips(StoreProductDto product)
    {
        // The VAT chip is always added, so the list holds one to three chips, in the order pack,
        // stock, VAT.
        var chips = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(product.PackSize)) chips.Add("Упаковка: " + product.PackSize.Trim());
        if (product.StockQty is { } stock) chips.Add($"Остаток: {stock} {product.Unit}");
        chips.Add(product.VatRate > 0 ? $"НДС {product.VatRate}%" : "Без НДС");
        return chips;
    }

    private static List<FactItem> BuildFacts(StoreProductDto product, StoreSupplierProfileDto supplier)
    {
        // The VAT, supplier and payment entries are unconditional, so there are three to six
        // facts.
        var facts = new List<FactItem>(6);
        if (!string.IsNullOrWhiteSpace(product.PackSize))
            facts.Add(new FactItem("Упаковка", product.PackSize.Trim()));
        if (product.StockQty is { } stock) facts.Add(new FactItem("Остаток у поставщика", $"{stock} {product.Unit}"));
        facts.Add(new FactItem("НДС", product.VatRate > 0 ? $"{product.VatRate}%" : "Без НДС"));
        // Uses "Name, City" only when City is not blank; otherwise the name alone.
        var source = string.IsNullOrWhiteSpace(supplier.City) ? supplier.Name.Trim() : supplier.Name.Trim() + ", " + supplier.City.Trim();
        facts.Add(new FactItem("Поставщик", source));
        facts.Add(new FactItem("Оплата", StoreFormat.PaymentTerms(supplier.PaymentTerms)));
        // The pattern is false for null, zero and negative amounts, so only a positive minimum is
        // shown.
        if (supplier.MinOrderAmount is > 0) facts.Add(new FactItem("Минимальный заказ", Money.RubFromKopecks(supplier.MinOrderAmount.Value)));
        return facts;
    }

    private static string BuildSupplierSubtitle(StoreSupplierProfileDto supplier)
    {
        var terms = StoreFormat.PaymentTerms(supplier.PaymentTerms);
        // With no city the subtitle is just the payment terms text; otherwise it is "City ·
        // terms".
        return string.IsNullOrWhiteSpace(supplier.City) ? terms : supplier.City.Trim() + " · " + terms;
    }
}

/// <summary>
/// A label and value pair for the facts list; as a record, it compares by value.
/// </summary>
public sealed record FactItem(string Label, string Value);
