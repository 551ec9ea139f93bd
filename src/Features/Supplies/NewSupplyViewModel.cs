/*
 * Backs the form for recording a new stock supply: a list of item rows, supplier, comment and a
 * payment source, sent through SuppliesStore when submitted. Every edit funnels into NotifyTotals,
 * which refreshes the total, title, note, validation hint and the submit command's CanExecute. Row
 * edits and changes to the shared stock list also run SyncOptions, so each row's dropdown leaves
 * out items picked in other rows. Submitting builds request items from the rows, validates them
 * and calls SendAsync; an exception that KassaCashShortage recognises opens a dialog that can
 * resend the same request with negative cash allowed. Shift state arrives through a
 * PropertyChanged handler that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Supplies;

public sealed partial class NewSupplyViewModel : ObservableObject
{
    private readonly SuppliesStore _supplies;
    private readonly ShiftStore _shift;
    /// <summary>
    /// Receives the saved supply after CreateAsync succeeds; the view model itself neither closes
    /// nor resets the form afterwards.
    /// </summary>
    private readonly Action<SupplyDto> _onCreated;
    private readonly Action _onClose;

    /// <summary>
    /// Never empty after construction: the constructor adds one row and RemoveRow refuses to remove
    /// the last one.
    /// </summary>
    public ObservableCollection<SupplyDraftRowViewModel> Rows { get; } = [];
    public ObservableCollection<SupplyPaymentOption> PaymentOptions { get; }

    [ObservableProperty] private string _supplier = string.Empty;
    [ObservableProperty] private string _comment = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PaymentHint), nameof(IsPaymentHintDanger), nameof(PaymentError))]
    private SupplyPaymentSource _paymentSource;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(SubmitTitle))]
    private bool _isSubmitting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    [ObservableProperty] private bool _isCancelConfirmVisible;

    [ObservableProperty] private CashShortageViewModel? _cashShortage;

    /// <summary>
    /// Also disables SubmitCommand, so the normal submit cannot run while the shortage dialog
    /// offers the forced resend.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isCashShortageVisible;

    public bool HasError => ErrorMessage != null;

    public NewSupplyViewModel(
        SuppliesStore supplies,
        ShiftStore shift,
        Action<SupplyDto> onCreated,
        Action onClose)
    {
        _supplies = supplies;
        _shift = shift;
        _onCreated = onCreated;
        _onClose = onClose;

        PaymentOptions = new ObservableCollection<SupplyPaymentOption>(
            SupplyPaymentSources.Selectable.Select(source => new SupplyPaymentOption(source)));
        // Setting the backing field raises no change notifications; the SyncPaymentOptions call
        // below sets the option flags instead.
        _paymentSource = SupplyPaymentSource.None;

        // Options built here hold only the new-item entry until the stock list is loaded and its
        // CollectionChanged rebuilds them.
        AddRow();
        SyncPaymentOptions();

        _shift.PropertyChanged += OnShiftChanged;
        // Any change to the shared stock list rebuilds the options of every row.
        _supplies.StockItems.CollectionChanged += (_, _) =>
        {
            SyncOptions();
        };
        SyncOptions();
    }

    public string TotalFormatted => Money.RubFromKopecks(TotalKopecks);

    public string SubmitTitle =>
        IsSubmitting ? "Проводим…" : TotalKopecks > 0 ? $"Провести · {TotalFormatted}" : "Провести";

    public string? PositionsNote
    {
        get
        {
            // Counts only filled rows; null hides the note while nothing is filled.
            var filled = Rows.Count(row => row.IsFilled);
            return filled == 0
                ? null
                : $"{filled} {Plural.Pick(filled, "позиция", "позиции", "позиций")}";
        }
    }

    private int TotalKopecks
    {
        get
        {
            // Skips unfilled rows and rows with quantity 0 or less, so filled rows with
            // LineKopecks 12000 and 3000 plus one with quantity 0 give 15000.
            var sum = 0;
            foreach (var row in Rows)
            {
                if (row.IsFilled && row.Quantity > 0)
                {
                    sum += row.LineKopecks;
                }
            }
            return sum;
        }
    }

    // Ошибка показывается только после первого касания формы — в чистом черновике
    // строка ввода явно пустая и «Добавьте хотя бы одну позицию» ничего не объясняет,
    // а скорее оттолкнёт новичка.
    public string? ValidationHint => IsDirty
        ? Validate().FirstOrDefault()
        : null;

    public bool HasValidationHint => ValidationHint != null;

    public string? PaymentHint => PaymentSource switch
    {
        SupplyPaymentSource.None => "Товар встанет на склад, оплата не проводится.",
        SupplyPaymentSource.KassaCash => "Сумма уйдёт из наличных кассы текущей смены.",
        SupplyPaymentSource.External => "Оплата мимо кассы: наличные смены не меняются.",
        _ => SupplyPaymentSources.Title(PaymentSource),
    };

    // Без смены проведение с оплатой из кассы не пройдёт на сервере — подсказка
    // считает это информацией и до ответа, чтобы не рисковать введённым приёмом.
    public bool IsPaymentHintDanger =>
        SupplyPaymentSources.NeedsOpenShift(PaymentSource) && !_shift.IsOpen;

    public string? PaymentError =>
        IsPaymentHintDanger ? "Нет открытой смены — откройте смену, чтобы платить из кассы" : null;

    // Закрывать без подтверждения можно только пока кассир ещё ничего не набрал.
    private bool IsDirty =>
        !string.IsNullOrWhiteSpace(Supplier)
        || !string.IsNullOrWhiteSpace(Comment)
        || PaymentSource != SupplyPaymentSource.None
        || Rows.Any(row => row.IsDirty);

    public async Task InitializeAsync()
    {
        // Stock items load first; exceptions from either call propagate to the caller.
        await _supplies.LoadStockItemsAsync();
        // Смена могла подкатиться отдельным обменом — тогда статус уже известен и
        // ходить на сервер не нужно; если ответа нет, берём её здесь сами.
        if (!_shift.IsResolved)
        {
            await _shift.RefreshAsync();
        }
    }

    [RelayCommand]
    private void AddRow()
    {
        // Each row reports its own edits through OnRowChanged, which re-syncs dropdowns and
        // totals.
        Rows.Add(new SupplyDraftRowViewModel(OnRowChanged));
        SyncRows();
    }

    [RelayCommand]
    private void RemoveRow(SupplyDraftRowViewModel? row)
    {
        // A null argument or an attempt to drop the only remaining row is ignored.
        if (row == null || Rows.Count <= 1)
        {
            return;
        }
        Rows.Remove(row);
        SyncRows();
    }

    [RelayCommand]
    private void SelectPayment(SupplyPaymentOption? option)
    {
        if (option == null)
        {
            return;
        }
        // The setter skips OnPaymentSourceChanged when the value is unchanged, so the explicit
        // call keeps the flags in step either way.
        PaymentSource = option.Source;
        SyncPaymentOptions();
    }

    [RelayCommand]
    private void RequestClose()
    {
        // Clean forms close at once; anything typed first asks for confirmation through
        // IsCancelConfirmVisible.
        if (IsDirty)
        {
            IsCancelConfirmVisible = true;
        }
        else
        {
            _onClose();
        }
    }

    [RelayCommand]
    private void ConfirmClose()
    {
        IsCancelConfirmVisible = false;
        _onClose();
    }

    [RelayCommand]
    private void DismissCancelConfirm() => IsCancelConfirmVisible = false;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Repeats the CanSubmit checks, so an invocation that bypasses CanExecute still sends
        // nothing invalid.
        var items = BuildItems();
        if (items.Count == 0 || Validate().Count > 0)
        {
            return;
        }

        // Trimmed turns a blank supplier or comment into null instead of sending whitespace.
        await SendAsync(new CreateSupplyRequestDto
        {
            SupplierName = Trimmed(Supplier),
            Comment = Trimmed(Comment),
            PaymentSource = SupplyPaymentSources.ApiValue(PaymentSource),
            Items = items,
        });
    }

    // В отдельном методе, чтобы «Всё равно провести» повторяло ровно ту же отправку с
    // флагом, а не собирало запрос заново из ещё не погашенной формы.
    private async Task SendAsync(CreateSupplyRequestDto request)
    {
        IsSubmitting = true;
        // Cleared before each attempt so an error from an earlier try does not stay on screen.
        ErrorMessage = null;
        try
        {
            var saved = await _supplies.CreateAsync(request);
            IsCashShortageVisible = false;
            _onCreated(saved);
        }
        catch (Exception ex) when (!(request.AllowNegativeCash == true)
                                   && KassaCashShortage.TryFrom(ex, out var shortage))
        {
            // The confirm callback resends a copy of this exact request with negative cash
            // allowed; the cancel callback only hides the dialog and keeps the form as typed.
            CashShortage = new CashShortageViewModel(
                shortage,
                () => SendAsync(request.WithNegativeCashAllowed()),
                () => IsCashShortageVisible = false,
                "Если деньги брали не из ящика, отмените и выберите другой способ оплаты.");
            IsCashShortageVisible = true;
        }
        catch (Exception ex)
        {
            // Hides any shortage dialog so a failed forced resend is replaced by the error text.
            IsCashShortageVisible = false;
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Runs Validate and BuildItems on every CanExecute query, so each query walks all rows.
    /// </summary>
    private bool CanSubmit() => !IsSubmitting && !IsCashShortageVisible
                                && Validate().Count == 0 && BuildItems().Count > 0;

    private List<CreateSupplyRequestDto.Item> BuildItems()
    {
        var items = new List<CreateSupplyRequestDto.Item>(Rows.Count);
        foreach (var row in Rows)
        {
            // Rows whose ToRequestItem returns null are left out; if none remain, submitting is
            // blocked.
            var item = row.ToRequestItem();
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    private List<string> Validate()
    {
        // Messages are added in a fixed order and ValidationHint shows only the first, so with no
        // filled rows and cash payment without a shift the hint is "Добавьте хотя бы одну
        // позицию".
        var errors = new List<string>(3);
        var filled = Rows.Where(row => row.IsFilled).ToList();
        if (filled.Count == 0)
        {
            errors.Add("Добавьте хотя бы одну позицию");
        }
        if (filled.Any(row => row.Quantity <= 0))
        {
            errors.Add("Количество должно быть больше 0");
        }
        var needsPack = filled.FirstOrDefault(row => row.PackSizeMissing);
        if (needsPack != null)
        {
            errors.Add($"Укажите, сколько {needsPack.UnitName} содержит 1 {needsPack.PackLabel}");
        }
        // New-item rows have no stock id and are skipped; ids [a, b, a] give 2 distinct against 3
        // and raise the duplicate message.
        var existingIds = filled.Where(row => !row.IsNew).Select(row => row.Selected!.Item!.Id).ToList();
        if (existingIds.Distinct().Count() != existingIds.Count)
        {
            errors.Add("Одна позиция указана несколько раз");
        }
        if (SupplyPaymentSources.NeedsOpenShift(PaymentSource) && !_shift.IsOpen)
        {
            errors.Add("Нет открытой смены — оплата из кассы недоступна");
        }
        return errors;
    }

    private void OnRowChanged()
    {
        SyncOptions();
        NotifyTotals();
    }

    private void SyncRows()
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            Rows[i].Number = i + 1;
            Rows[i].CanRemove = Rows.Count > 1;
        }
        SyncOptions();
        NotifyTotals();
    }

    // Позиция уже занятая другой строкой в выпадающий список не попадает — иначе
    // кассир выберет её дважды и сервер получит дубль. Свой выбор строка сохраняет
    // даже если его удалили из списка, иначе форма тихо меняет уже набранное.
    private void SyncOptions()
    {
        foreach (var row in Rows)
        {
            // Collects ids chosen by every other row, rebuilt per row so a row never hides its own
            // choice.
            var taken = new HashSet<string>();
            foreach (var other in Rows)
            {
                if (ReferenceEquals(other, row))
                {
                    continue;
                }
                var id = other.Selected?.Item?.Id;
                if (id != null)
                {
                    taken.Add(id);
                }
            }

            // The new-item option always comes first; Replace inserts a kept selection at index 1
            // relying on that.
            var fresh = new List<StockOption> { SupplyDraftRowViewModel.NewItemOption };
            foreach (var item in _supplies.StockItems)
            {
                if (!taken.Contains(item.Id))
                {
                    fresh.Add(StockOption.ForItem(item));
                }
            }

            var selectedId = row.Selected?.Item?.Id;
            Replace(row.Options, fresh, selectedId, row);
        }
    }

    private static void Replace(
        ObservableCollection<StockOption> target,
        List<StockOption> fresh,
        string? selectedId,
        SupplyDraftRowViewModel row)
    {
        var selected = row.Selected;
        // A selection missing from the fresh list, for example one whose item left the stock list,
        // is kept right after the new-item option.
        if (selectedId != null && !fresh.Any(o => o.Item?.Id == selectedId) && selected != null)
        {
            fresh.Insert(1, selected);
        }

        // Если набор не поменялся — не пересоздаём коллекцию: ComboBox иначе сбрасывает
        // раскрытый список после каждого набранного символа в соседней строке.
        var unchanged = target.Count == fresh.Count;
        if (unchanged)
        {
            for (var i = 0; i < fresh.Count; i++)
            {
                // Compares Item references, not ids, so a reload that yields new instances with
                // the same ids still rebuilds the list.
                if (!ReferenceEquals(target[i].Item, fresh[i].Item))
                {
                    unchanged = false;
                    break;
                }
            }
        }
        if (unchanged)
        {
            return;
        }

        target.Clear();
        foreach (var option in fresh)
        {
            target.Add(option);
        }
        // Points Selected at the instance now in Options, matched by item id, or at the option
        // without an Item for a new-item row.
        row.Selected = selected == null
            ? null
            : fresh.FirstOrDefault(o => selected.Item != null
                ? o.Item?.Id == selected.Item.Id
                : o.Item == null);
    }

    private void SyncPaymentOptions()
    {
        foreach (var option in PaymentOptions)
        {
            option.IsSelected = option.Source == PaymentSource;
        }
    }

    private void OnShiftChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties matter: Validate reads IsOpen, so the hint and submit state
        // are refreshed along with the payment hints.
        if (e.PropertyName is nameof(ShiftStore.IsOpen) or nameof(ShiftStore.IsResolved))
        {
            OnPropertyChanged(nameof(PaymentHint));
            OnPropertyChanged(nameof(IsPaymentHintDanger));
            OnPropertyChanged(nameof(PaymentError));
            NotifyTotals();
        }
    }

    /// <summary>
    /// Supplier and comment feed IsDirty, and through it whether ValidationHint is shown.
    /// </summary>
    partial void OnSupplierChanged(string value) => NotifyTotals();

    partial void OnCommentChanged(string value) => NotifyTotals();

    partial void OnPaymentSourceChanged(SupplyPaymentSource value)
    {
        SyncPaymentOptions();
        NotifyTotals();
    }

    // IsDirty и ValidationHint зависят от всего набранного — без этого кнопка «Провести»
    // не разблокируется и подсказка не обновляется после ввода.
    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(SubmitTitle));
        OnPropertyChanged(nameof(PositionsNote));
        OnPropertyChanged(nameof(ValidationHint));
        OnPropertyChanged(nameof(HasValidationHint));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    private static string? Trimmed(string value)
    {
        // "  " becomes null and " ООО " becomes "ООО".
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    public void Dispose()
    {
        // Detaches from ShiftStore so the store's event no longer holds this view model.
        _shift.PropertyChanged -= OnShiftChanged;
    }
}
