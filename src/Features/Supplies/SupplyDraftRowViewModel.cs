using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Utilities;

namespace EldeVex.Features.Supplies;

/// <summary>One row of <see cref="NewSupplyViewModel"/>: a position received into
/// stock, and the price and quantity it was received at. A position is either an item from
/// the stock — its unit and its pack come with it — or a new one, entered wholly by hand.</summary>
public sealed partial class SupplyDraftRowViewModel : ObservableObject
{
    /// <summary>
    /// Raised on every edit, except in the middle of a unit switch.
    /// </summary>
    private readonly Action _changed;
    private bool _isSwitchingUnit;
    /// <summary>The stock item whose cost the row last took.</summary>
    private string? _pickedId;

    public SupplyDraftRowViewModel(Action changed)
    {
        _changed = changed;

        Units = new ObservableCollection<string>(PackMath.UnitPresets);
        // The leading null is the "no pack" choice.
        PackLabels = new ObservableCollection<string?> { null };
        foreach (var label in PackMath.PackPresets) PackLabels.Add(label);
    }

    /// <summary>The option that stands for a position not yet in the stock.</summary>
    public static readonly StockOption NewItemOption = new(null, "Новая позиция…");

    public ObservableCollection<StockOption> Options { get; } = new();
    public ObservableCollection<string> Units { get; }
    public ObservableCollection<string?> PackLabels { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNew), nameof(UnitName), nameof(EntryUnit), nameof(Pack), nameof(HasPack), nameof(UsesPacks), nameof(HasPackSize), nameof(PackSizeLabel),
        nameof(UnitSwitchTitle), nameof(PackEntryTitle), nameof(BaseEntryTitle), nameof(PriceLabel), nameof(LineTotalFormatted),
        nameof(PackMathText), nameof(HasPackMath))]
    private StockOption? _selected;
    /// <summary>The number shown at the head of the row, in its place in the order. Set by
    /// the page, which renumbers the rows as one is added or removed.</summary>
    [ObservableProperty] private int _number;
    [ObservableProperty] private bool _canRemove;

    /// <summary>«Позиция 1», «Позиция 2»… by the row's place in the order.</summary>
    public string Header => $"Позиция {Number}";

    public bool IsNew => Selected is { Item: null };

    /// <summary>A row only counts once it names something: a stock item picked, or a new name.</summary>
    public bool IsFilled => IsNew ? !string.IsNullOrWhiteSpace(NewName) : Selected?.Item is not null;

    /// <summary>The received quantity the manager wrote, in the unit it is shown in — in
    /// packs when that switch is on, in base units when it is off.</summary>
    public double Quantity => PackMath.ParseQty(QuantityText) ?? 0;

    /// <summary>The price the manager wrote, written in rubles into a field, in the unit it
    /// is shown in.</summary>
    public decimal? PriceRub => ParseRub(PriceRubText);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFilled))]
    private string _newName = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitName), nameof(EntryUnit), nameof(Pack), nameof(PackSizeLabel), nameof(PriceLabel), nameof(PackMathText))]
    private string _unit = "шт";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Pack), nameof(HasPack), nameof(UsesPacks), nameof(HasPackSize), nameof(PackSizeLabel),
        nameof(EntryUnit), nameof(UnitSwitchTitle), nameof(PackEntryTitle), nameof(BaseEntryTitle),
        nameof(PriceLabel), nameof(LineTotalFormatted), nameof(PackMathText), nameof(HasPackMath))]
    private string? _packLabel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Pack), nameof(HasPack), nameof(UsesPacks),
        nameof(EntryUnit), nameof(UnitSwitchTitle), nameof(PackEntryTitle), nameof(BaseEntryTitle),
        nameof(PriceLabel), nameof(LineTotalFormatted), nameof(PackMathText), nameof(HasPackMath))]
    private string _packSizeText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesPacks), nameof(EntryUnit), nameof(UnitSwitchTitle),
        nameof(PackEntryTitle), nameof(BaseEntryTitle), nameof(PriceLabel), nameof(LineTotalFormatted), nameof(PackMathText), nameof(HasPackMath))]
    private bool _inPacks = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Quantity), nameof(LineTotalFormatted), nameof(PackMathText), nameof(HasPackMath))]
    private string _quantityText = "1";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotalFormatted))] private string _priceRubText = string.Empty;

    public Pack? Pack => IsNew ? Pack.TryCreate(PackLabel, PackMath.ParseQty(PackSizeText), UnitName) : Selected?.Item?.Pack;
    public bool HasPack => Pack is not null;
    /// <summary>The «шт — это» field belongs to a new item picked out of the pack list.</summary>
    public bool HasPackSize => IsNew && !string.IsNullOrEmpty(PackLabel);
    /// <summary>«1 пач. — это» — the words at the head of the size field.</summary>
    public string PackSizeLabel => "1 " + PackLabel + " — это";

    /// <summary>
    /// The pack switch counts only when there is a pack; otherwise entry is in base units.
    /// </summary>
    public bool UsesPacks => InPacks && Pack is not null;

    /// <summary>The unit the manager is entering in — the pack when that switch is on, the
    /// base unit when it is off. The price is per this.</summary>
    public string EntryUnit => UsesPacks ? Pack!.Label : UnitName;

    /// <summary>
    /// A new item with a blank unit falls back to «шт»; a stock item without one shows «ед.».
    /// </summary>
    public string UnitName => IsNew
        ? (Unit.Trim() is { Length: > 0 } u ? u : "шт")
        : Selected?.Item?.Unit ?? "ед.";

    /// <summary>What the unit button on this row shows — the word for the unit what is being typed now.</summary>
    public string UnitSwitchTitle
    {
        get
        {
            if (Pack is not { } p) return UnitName;
            return UsesPacks ? p.Short : p.Unit;
        }
    }

    public string PackEntryTitle => Pack?.Label ?? UnitName;

    public string BaseEntryTitle => Pack?.Unit ?? UnitName;

    /// <summary>The price field's suffix — the unit what is entered in that field now.</summary>
    public string PriceLabel => Money.Symbol + " / " + EntryUnit;

    private const decimal KopecksPerRub = 100m;

    /// <summary>
    /// Half a kopeck rounds away from zero: 12.345 ₽ gives 1235.
    /// </summary>
    private static int Kopecks(decimal rub) => (int)Math.Round(rub * KopecksPerRub, MidpointRounding.AwayFromZero);

    /// <summary>The received quantity in base units — what goes on the wire. The manager may
    /// write it in packs; the stock counts by the base unit, so it is converted here.</summary>
    public double BaseQuantity => UsesPacks ? Pack!.ToBase(Quantity) : Quantity;

    /// <summary>What one base unit costs — per pack divided by the pack size when the
    /// manager wrote it per pack.</summary>
    public int BaseCostKopecks
    {
        get
        {
            // No price, or one that does not parse, costs zero.
            if (PriceRub is not { } price) return 0;

            var perEntryUnit = Kopecks(price);
            // The price is rounded to whole kopecks first, then divided by the pack size and
            // rounded again, so the cost sent is a whole number of kopecks per base unit: 100 ₽
            // per pack of 3 gives 10000 / 3 = 3333.
            return UsesPacks
                ? (int)Math.Round(perEntryUnit / Pack!.Size, MidpointRounding.AwayFromZero)
                : perEntryUnit;
        }
    }

    /// <summary>
    /// The total is built from the rounded per-base-unit cost and the base quantity, not from the
    /// price as typed.
    /// </summary>
    public int LineKopecks => (int)Math.Round(BaseCostKopecks * BaseQuantity, MidpointRounding.AwayFromZero);
    public string LineTotalFormatted => Money.RubFromKopecks(LineKopecks);

    /// <summary>«1 пач. × 5» beside the total, so the total can be checked against it. Only
    /// shown once a quantity is there.</summary>
    public string? PackMathText => UsesPacks && Quantity > 0 ? Pack!.Math(Quantity) : null;
    public bool HasPackMath => PackMathText is not null;

    /// <summary>
    /// A pack picked for a new item while its size is empty, unparsable or not above zero.
    /// </summary>
    public bool PackSizeMissing => IsNew && !string.IsNullOrEmpty(PackLabel) && !(PackMath.ParseQty(PackSizeText) is > 0);

    /// <summary>True once the row holds anything worth asking about before it is discarded —
    /// a position, a name typed in, or a quantity or price that is not the default.</summary>
    public bool IsDirty => Selected is not null
        || !string.IsNullOrWhiteSpace(NewName)
        || PriceRubText.Length > 0
        || QuantityText != "1";

    /// <summary>The row as one item of the supply — null while the row is empty, since an
    /// empty row is simply not part of the supply.</summary>
    public CreateSupplyRequestDto.Item? ToRequestItem()
    {
        // An unfilled row, or a quantity that is missing, unparsable, zero or negative, leaves the
        // row out of the supply.
        if (!IsFilled || Quantity <= 0) return null;

        // A new item carries its own name, unit and pack; a stock item is sent by id alone. Either
        // way the quantity is in base units and the cost in kopecks per base unit.
        return IsNew
            ? new CreateSupplyRequestDto.Item
            {
                Name = NewName.Trim(),
                Unit = UnitName,
                PackLabel = Pack?.Label,
                PackSize = Pack?.Size,
                Quantity = BaseQuantity,
                CostPerUnit = BaseCostKopecks
            }
            : new CreateSupplyRequestDto.Item
            {
                StockItemId = Selected!.Item!.Id,
                Quantity = BaseQuantity,
                CostPerUnit = BaseCostKopecks
            };
    }

    /// <summary>The unit button's two intents, which read the same but land on the other side of the switch.</summary>
    [RelayCommand] private void SwitchToPacks() => SwitchUnit(toPacks: true);
    [RelayCommand] private void SwitchToBase() => SwitchUnit(toPacks: false);

    /// <summary>Switches the entry unit, converting the quantity and the price along so the total stays the same.</summary>
    private void SwitchUnit(bool toPacks)
    {
        // Without a pack there is nothing to convert, and switching to the side already in use
        // would convert twice.
        if (Pack is not { } pack || toPacks == UsesPacks) return;

        // Read before the fields below are overwritten, since both are parsed from those texts.
        var quantity = Quantity;
        var price = PriceRub ?? 0m;

        // While this flag is set, each of the three assignments below skips its own _changed; the
        // finally clears it even if one throws.
        _isSwitchingUnit = true;
        try
        {
            InPacks = toPacks;
            // Multiplied into the decimal so the converted price is exact, not a rounded double.
            QuantityText = PackMath.Qty(toPacks ? pack.ToPacks(quantity) : pack.ToBase(quantity));
            // To packs the price per base unit is multiplied by the pack size, to base it is
            // divided: 10 ₽ per piece in a pack of 12 becomes 120 ₽ per pack, and back. An empty
            // price is converted as zero.
            PriceRubText = RubText(toPacks ? price * (decimal)pack.Size : price / (decimal)pack.Size);
        }
        finally
        {
            _isSwitchingUnit = false;
        }

        // One recompute, after the unit, the count and the price all agree.
        _changed();
    }

    private void Notify()
    {
        // A switch sets the unit, the count and the price one after another; recomputing in
        // between would show a mixed state for an instant.
        if (!_isSwitchingUnit) _changed();
    }

    partial void OnNumberChanged(int value) => OnPropertyChanged(nameof(Header));

    /// <summary>A stock item brings its last cost, shown per pack when it has one.</summary>
    partial void OnSelectedChanged(StockOption? value)
    {
        // Only a pick of another item does so: the page hands a row a fresh option for the same
        // item whenever another row's pick changes its list, and the typed entry stays then.
        if (value?.Item is { } item && item.Id != _pickedId)
        {
            _pickedId = item.Id;
            // A newly picked item starts in packs. Its cost comes in kopecks per base unit and is
            // shown per pack: 1250 kopecks and a pack of 6 make 75 ₽. With no cost on record, the
            // price field keeps what was typed.
            InPacks = true;
            if (item.CostPerUnit > 0)
            {
                var perBase = item.CostPerUnit / KopecksPerRub;
                var size = item.Pack is { } pack ? (decimal)pack.Size : 1m;
                PriceRubText = RubText(perBase * size);
            }
        }

        // IsFilled is not among the names Selected notifies, so it is raised here.
        OnPropertyChanged(nameof(IsFilled));
        Notify();
    }

    partial void OnNewNameChanged(string value) => Notify();

    partial void OnUnitChanged(string value) => Notify();

    partial void OnPackLabelChanged(string? value)
    {
        // Clearing the pack clears its size. Picking one seeds "1" only into an empty size, so a
        // size already typed stays.
        if (string.IsNullOrEmpty(value)) PackSizeText = string.Empty;
        else if (PackSizeText.Length == 0) PackSizeText = "1";
        Notify();
    }

    partial void OnPackSizeTextChanged(string value) => Notify();

    partial void OnInPacksChanged(bool value) => Notify();

    partial void OnQuantityTextChanged(string value) => Notify();

    partial void OnPriceRubTextChanged(string value) => Notify();

    private static decimal? ParseRub(string? raw)
    {
        // A comma is read as the decimal point, and parsing is culture-invariant.
        var text = raw?.Replace(',', '.').Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>A rouble amount written back into the price field — rounded to four decimal
    /// places, so a per-unit price converted from a pack keeps its fraction of a kopeck.</summary>
    private static string RubText(decimal value) => PackMath.Qty((double)Math.Round(value, 4, MidpointRounding.AwayFromZero));
}
