using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Core.Utilities;

namespace EldeVex.Features.Supplies;

/// <summary>
/// Форма списания со склада: причина, позиции с количеством в их единицах, комментарий.
/// Проводится через <see cref="SuppliesStore.WriteOffAsync"/> с ключом идемпотентности, который
/// меняется с каждой правкой формы, так что повтор той же формы не спишет дважды.
/// </summary>
public sealed partial class WriteOffViewModel : ObservableObject
{
    private readonly SuppliesStore _supplies;
    private readonly Action _onClose;
    private string _idempotencyKey = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand), nameof(CancelCommand))]
    [NotifyPropertyChangedFor(nameof(SubmitTitle))]
    private bool _isSubmitting;

    [ObservableProperty] private string _comment = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    public WriteOffViewModel(SuppliesStore supplies, ShiftStore shift, Action onClose)
    {
        _supplies = supplies;
        _onClose = onClose;
        // Only a known closed shift warns; an unresolved one does not.
        ShowShiftWarning = shift is { IsResolved: true, IsOpen: false };
        Reasons = new ObservableCollection<WriteOffReasonOption>(ReasonCodes.Select(r => new WriteOffReasonOption(r.Code, r.Title)));
        AddLine();
    }

    /// <summary>Коды причин, как их знает сервер, и их названия.</summary>
    private static readonly (string Code, string Title)[] ReasonCodes =
    [
        ("spoilage", "Порча"), ("expired", "Истёк срок"), ("breakage", "Бой"),
        ("staff", "Питание персонала"), ("tasting", "Дегустация"), ("loss", "Недостача"),
    ];

    public bool ShowShiftWarning { get; }

    public ObservableCollection<WriteOffReasonOption> Reasons { get; }

    public ObservableCollection<WriteOffLineViewModel> Lines { get; } = [];

    private WriteOffReasonOption? Reason => Reasons.FirstOrDefault(r => r.IsSelected);

    private List<WriteOffLineViewModel> Filled => Lines.Where(line => line.Selected is not null).ToList();

    public string? LinesNote => Filled.Count is var n and > 0 ? $"{n} {Plural.Pick(n, "позиция", "позиции", "позиций")}" : null;

    private long TotalKopecks => Filled.Sum(line => line.LineKopecks);

    public string TotalFormatted => Money.RubFromKopecks(TotalKopecks);

    public string? ValidationHint => Validate().FirstOrDefault();

    public bool HasValidationHint => ValidationHint is not null;

    public bool HasError => ErrorMessage is not null;

    public string SubmitTitle => IsSubmitting ? "Списываем…" : TotalKopecks > 0 ? $"Списать · {TotalFormatted}" : "Списать";

    /// <summary>Остатки читаются заново, чтобы подсказки «на складе» были свежими.</summary>
    public async Task InitializeAsync()
    {
        await _supplies.LoadStockItemsAsync();
        foreach (var line in Lines) line.SetOptions(_supplies.StockItems);
    }

    [RelayCommand]
    private void SelectReason(WriteOffReasonOption? option)
    {
        if (option is null) return;
        foreach (var reason in Reasons) reason.IsSelected = ReferenceEquals(reason, option);
        FormChanged();
    }

    [RelayCommand]
    private void AddLine()
    {
        var line = new WriteOffLineViewModel(FormChanged);
        line.SetOptions(_supplies.StockItems);
        Lines.Add(line);
        SyncLines();
    }

    [RelayCommand]
    private void RemoveLine(WriteOffLineViewModel? line)
    {
        // The last line stays, so the form always has one to fill.
        if (line is null || Lines.Count <= 1) return;
        Lines.Remove(line);
        SyncLines();
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _onClose();

    private bool CanCancel() => !IsSubmitting;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        if (Validate().Count > 0 || Reason is not { } reason) return;
        IsSubmitting = true;
        ErrorMessage = null;
        try
        {
            await _supplies.WriteOffAsync(new CreateWriteOffRequestDto
            {
                Reason = reason.Code,
                Comment = Comment.Trim() is { Length: > 0 } comment ? comment : null,
                Items = Filled.Select(line => new CreateWriteOffRequestDto.Item
                {
                    StockItemId = line.Selected!.Id,
                    Quantity = line.Quantity,
                }).ToList(),
            }, _idempotencyKey);
            _onClose();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private bool CanSubmit() => !IsSubmitting && Validate().Count == 0;

    private List<string> Validate()
    {
        var errors = new List<string>(4);
        var filled = Filled;
        if (Reason is null) errors.Add("Выберите причину списания");
        if (filled.Count == 0) errors.Add("Выберите хотя бы одну позицию");
        if (filled.Any(line => line.Quantity <= 0)) errors.Add("Количество должно быть больше 0");
        if (filled.Select(line => line.Selected!.Id).Distinct().Count() != filled.Count)
            errors.Add("Одна позиция указана несколько раз");
        return errors;
    }

    private void SyncLines()
    {
        foreach (var line in Lines) line.CanRemove = Lines.Count > 1;
        FormChanged();
    }

    partial void OnCommentChanged(string value) => FormChanged();

    /// <summary>Другая форма — другой ключ: повтор неизменной формы идёт под прежним.</summary>
    private void FormChanged()
    {
        _idempotencyKey = Guid.NewGuid().ToString("N");
        ErrorMessage = null;
        OnPropertyChanged(nameof(LinesNote));
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(SubmitTitle));
        OnPropertyChanged(nameof(ValidationHint));
        OnPropertyChanged(nameof(HasValidationHint));
        SubmitCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>Одна причина списания; выбранная — одна на форму.</summary>
public sealed partial class WriteOffReasonOption(string code, string title) : ObservableObject
{
    public string Code { get; } = code;

    public string Title { get; } = title;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>Строка списания: позиция склада и сколько её списать, в единицах позиции.</summary>
public sealed partial class WriteOffLineViewModel(Action changed) : ObservableObject
{
    public ObservableCollection<StockItemDto> Options { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnitName), nameof(IsOverStock), nameof(StockHint))]
    private StockItemDto? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverStock))]
    private string _quantityText = string.Empty;

    [ObservableProperty] private bool _canRemove;

    public double Quantity => PackMath.ParseQty(QuantityText) ?? 0;

    public string UnitName => Selected?.Unit ?? "ед.";

    /// <summary>Больше, чем числится на складе: сервер такое списание не примет.</summary>
    public bool IsOverStock => Selected is { } item && Quantity > item.Quantity;

    public string? StockHint => Selected is { } item ? $"На складе {PackMath.Qty(item.Quantity)} {item.Unit}" : null;

    /// <summary>По последней цене поставки, в копейках.</summary>
    public long LineKopecks => Selected is { } item ? (long)Math.Round(Quantity * item.CostPerUnit, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Список позиций заново; выбранная остаётся, если она ещё есть на складе.</summary>
    public void SetOptions(IEnumerable<StockItemDto> items)
    {
        var id = Selected?.Id;
        Options.Clear();
        foreach (var item in items) Options.Add(item);
        Selected = Options.FirstOrDefault(item => item.Id == id);
    }

    partial void OnSelectedChanged(StockItemDto? value) => changed();

    partial void OnQuantityTextChanged(string value) => changed();
}
