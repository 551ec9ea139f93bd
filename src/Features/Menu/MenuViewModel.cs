using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Hall;

namespace EldeVex.Features.Menu;

/// <summary>
/// Заказ стола: меню по категориям и поиск, строки заказа, реквизиты, «Добавить к столу»,
/// перенос, отмена, пречек и переход к оплате. Состав стола держит <see cref="TableOrderStore"/>.
/// </summary>
public sealed partial class MenuViewModel : ObservableObject
{
    private readonly MenuCatalogStore _catalog;
    private readonly TableOrderStore _orders;
    private readonly TableViewModel _table;
    private readonly Func<IEnumerable<TableViewModel>> _allTables;
    /// <summary>
    /// Cancelled by Release and passed to the store's server calls, so those still waiting stop
    /// when the screen leaves.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// The selected category. It is kept across catalog rebuilds while that category still exists,
    /// otherwise it falls back to the first one.
    /// </summary>
    private string? _categoryId;

    public MenuViewModel(MenuCatalogStore catalog, TableOrderStore orders, TableViewModel table,
        Func<IEnumerable<TableViewModel>> allTables, bool canTransfer)
    {
        _catalog = catalog;
        _orders = orders;
        _table = table;
        _allTables = allTables;
        CanTransfer = canTransfer;
        // Both subscriptions are undone in Release. Until then the stores keep this model alive
        // and keep resyncing it.
        _orders.OrderChanged += OnOrderChanged;
        _catalog.Changed += OnCatalogChanged;
        BuildCatalog();
        SyncOrder();
    }

    /// <summary>Меню закрылось; аргумент — что сказать кассиру в зале, или null.</summary>
    public event EventHandler<string?>? Closed;

    /// <summary>Кассир перешёл к оплате стола.</summary>
    public event EventHandler<TableViewModel>? PaymentRequested;

    /// <summary>Заказ перенесён на этот стол.</summary>
    public event EventHandler<TableViewModel>? Moved;

    public TableViewModel Table => _table;
    public string TableTitle => _table.TableTitle;
    public string? TableServerId => _table.ServerId;
    public bool CanTransfer { get; }
    public bool CanPrintPrecheck => _orders.CanPrintPrecheck;

    public ObservableCollection<MenuCategoryViewModel> Categories { get; } = [];
    public ObservableCollection<DishCardViewModel> Items { get; } = [];
    public ObservableCollection<OrderLineViewModel> Lines { get; } = [];

    public bool HasLines => Lines.Count > 0;
    public string TotalFormatted => Money.Rub(_orders.Total(_table));

    /// <summary>Есть что отправить на сервер.</summary>
    public bool CanCommit => _orders.IsDirty(_table);

    /// <summary>Остаток заказа, закрытого на другом устройстве, ошибка отправки или очередь.</summary>
    public string? StatusText => _orders.LeftoverNotice(_table) ?? _orders.SyncError(_table)
        ?? (_orders.IsQueued(_table) ? "Нет связи с сервером — заказ в очереди и уйдёт, когда связь вернётся." : null);

    public bool HasStatus => StatusText is not null;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Итог последнего действия: ошибка или «Пречек напечатан».</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    public bool HasNotice => Notice is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasModifierPick))]
    private ModifierPickViewModel? _modifierPick;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetails))]
    private OrderDetailsViewModel? _details;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMovePick))]
    private MoveTablePickViewModel? _movePick;

    [ObservableProperty]
    private bool _isLeaveConfirmVisible;

    public bool HasModifierPick => ModifierPick is not null;
    public bool HasDetails => Details is not null;
    public bool HasMovePick => MovePick is not null;

    /// <summary>Читает заказ стола с сервера; меню к этому времени уже есть из кэша.</summary>
    public async Task ActivateAsync()
    {
        await _catalog.EnsureLoadedAsync();
        // Notice is overwritten even with null, which clears an earlier notice. RefreshOrderAsync
        // instead keeps the old notice when the refresh succeeds.
        Notice = await _orders.OpenAsync(_table, _life.Token);
    }

    /// <summary>Заказ открытого стола поменялся на сервере.</summary>
    public async Task RefreshOrderAsync()
    {
        if (await _orders.OpenAsync(_table, _life.Token) is { } error) Notice = error;
    }

    /// <summary>Экран уходит с оболочки: отписка и отмена того, что ещё ждёт сервер.</summary>
    public void Release()
    {
        _orders.OrderChanged -= OnOrderChanged;
        _catalog.Changed -= OnCatalogChanged;
        _life.Cancel();
    }

    [RelayCommand]
    private void SelectCategory(MenuCategoryViewModel category)
    {
        _categoryId = category.Id;
        // Clearing the search raises OnSearchTextChanged, which already calls ShowItems. It is
        // called directly only when the search was empty, so it runs once either way.
        if (SearchText.Length > 0) SearchText = string.Empty;
        else ShowItems();
    }

    partial void OnSearchTextChanged(string value) => ShowItems();

    /// <summary>Плитка блюда: блюдо с добавками открывает их выбор, остальные ложатся в заказ.</summary>
    [RelayCommand]
    private void Activate(DishCardViewModel card)
    {
        if (!card.HasModifiers)
        {
            _orders.AddDish(_table, card.Dish);
            return;
        }
        // Both callbacks clear ModifierPick, so the panel closes on confirm and on cancel alike.
        ModifierPick = new ModifierPickViewModel(card.Dish, (dish, modifiers) =>
        {
            ModifierPick = null;
            _orders.AddDish(_table, dish, modifiers);
        }, () => ModifierPick = null);
    }

    [RelayCommand]
    private void OpenDetails() =>
        Details = new OrderDetailsViewModel(_table.TableTitle, _table.Zone == TableZone.Takeaway,
            _orders.Comment(_table), _orders.ClientPhone(_table), _orders.DeliveryAddress(_table), details =>
            {
                Details = null;
                _orders.UpdateDetails(_table, details.CommentValue, details.PhoneValue, details.AddressValue);
            }, () => Details = null);

    /// <summary>«Добавить к столу»: набранное становится составом стола и уходит на сервер.</summary>
    [RelayCommand]
    private async Task Commit()
    {
        _orders.CommitDraft(_table);
        // The flush error, or null on success, replaces any earlier notice.
        Notice = (await _orders.FlushAsync(_table, _life.Token)).Error;
    }

    /// <summary>К оплате: сначала на сервер уходит набранное.</summary>
    [RelayCommand]
    private async Task Pay()
    {
        // An empty table never goes to payment, and nothing is committed for it.
        if (_orders.IsEmpty(_table)) return;
        await Commit();
        // Commit leaves Notice null only when the flush reported no error, so payment is requested
        // only after a clean send.
        if (Notice is null) PaymentRequested?.Invoke(this, _table);
    }

    [RelayCommand]
    private async Task PrintPrecheck()
    {
        var outcome = await _orders.PrintManualCheckAsync(_table);
        Notice = outcome.Ok ? "Пречек напечатан" : outcome.Message;
    }

    [RelayCommand]
    private void OpenMove()
    {
        // The current table is excluded by key and filled tables by IsFilled, so neither is
        // offered as a target.
        var key = TableOrderStore.KeyOf(_table);
        MovePick = new MoveTablePickViewModel(
            _allTables().Where(t => !t.IsFilled && TableOrderStore.KeyOf(t) != key), MoveToAsync, () => MovePick = null);
    }

    private async Task MoveToAsync(TableViewModel target)
    {
        var result = await _orders.MoveAsync(_table, target, _life.Token);
        // The picker closes whether the move succeeded or failed. The error, if any, goes to
        // Notice.
        MovePick = null;
        Notice = result.Error;
        if (result.Error is null) Moved?.Invoke(this, target);
    }

    [RelayCommand]
    private async Task CancelOrder()
    {
        Notice = (await _orders.CancelAsync(_table, _life.Token)).Error;
        // Closes only when cancelling reported no error. Otherwise the screen stays open showing
        // the notice.
        if (Notice is null) Closed?.Invoke(this, null);
    }

    /// <summary>«Назад»: набранное и не добавленное к столу сначала подтверждается.</summary>
    [RelayCommand]
    private async Task RequestBack()
    {
        if (_orders.HasPendingEdit(_table)) IsLeaveConfirmVisible = true;
        else await CloseAsync();
    }

    [RelayCommand]
    private void DismissLeave() => IsLeaveConfirmVisible = false;

    /// <summary>Выйти без добавления: состав стола возвращается к сохранённому.</summary>
    [RelayCommand]
    private async Task Leave()
    {
        // The draft is discarded before CloseAsync flushes, so the flush sees only what was
        // already added to the table.
        IsLeaveConfirmVisible = false;
        _orders.DiscardDraft(_table);
        await CloseAsync();
    }

    /// <summary>
    /// The flush error, or null, becomes the message passed with Closed.
    /// </summary>
    private async Task CloseAsync() =>
        Closed?.Invoke(this, (await _orders.FlushAsync(_table, _life.Token, leaving: true)).Error);

    private void OnOrderChanged(object? sender, string key)
    {
        // The store raises this event for every table. Only this table's key triggers a resync.
        if (key == TableOrderStore.KeyOf(_table)) SyncOrder();
    }

    private void OnCatalogChanged(object? sender, EventArgs e) => BuildCatalog();

    /// <summary>Строки заказа и количества на плитках — по составу стола.</summary>
    private void SyncOrder()
    {
        // Rows are reused by LineKey so existing row view models survive a sync. LineKey must be
        // unique among current rows, because ToDictionary throws on a duplicate.
        var known = Lines.ToDictionary(static l => l.LineKey);
        var next = _orders.Lines(_table).Select(line =>
        {
            if (!known.TryGetValue(line.LineKey, out var row))
                return new OrderLineViewModel(line, key => _orders.Increment(_table, key), key => _orders.Decrement(_table, key));
            row.Update(line);
            return row;
        }).ToList();
        // When only quantities changed, the rows were updated in place and the list is not
        // rebuilt.
        if (!next.SequenceEqual(Lines))
        {
            Lines.Clear();
            foreach (var row in next) Lines.Add(row);
        }
        foreach (var item in Items) item.Quantity = _orders.QuantityOfDish(_table, item.Id);
        // These are computed from the store and have no notifications of their own, so they are
        // raised by hand after every sync.
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(CanCommit));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
    }

    private void BuildCatalog()
    {
        Categories.Clear();
        foreach (var category in _catalog.Categories.OrderBy(static c => c.SortOrder))
            Categories.Add(new MenuCategoryViewModel(category, _catalog.Dishes.Count(d => d.CategoryId == category.Id)));
        // A vanished category, or none yet, falls back to the first. With no categories at all,
        // _categoryId becomes null.
        if (!Categories.Any(c => c.Id == _categoryId)) _categoryId = Categories.FirstOrDefault()?.Id;
        ShowItems();
    }

    /// <summary>Плитки: найденные по всему меню, а без поиска — блюда выбранной категории.</summary>
    private void ShowItems()
    {
        var query = SearchText.Trim();
        // While searching, no category chip is highlighted, because results span the whole menu.
        foreach (var category in Categories) category.IsSelected = query.Length == 0 && category.Id == _categoryId;
        // The query is trimmed, so whitespace-only search text shows the selected category.
        // Matching is a case-insensitive substring match in the current culture.
        var dishes = query.Length > 0
            ? _catalog.Dishes.Where(d => d.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            : _catalog.Dishes.Where(d => d.CategoryId == _categoryId);
        Items.Clear();
        // Each card takes its category's discount percent, or 0 when that category is not among
        // Categories.
        foreach (var dish in dishes)
            Items.Add(new DishCardViewModel(dish, _orders.QuantityOfDish(_table, dish.Id),
                Categories.FirstOrDefault(c => c.Id == dish.CategoryId)?.DiscountPercent ?? 0));
    }
}
