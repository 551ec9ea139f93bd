/*
 * Keeps row view models in step with the store's order list by repeating each collection change on
 * Rows, and rebuilds all rows for any other kind of change. Store property changes become
 * notifications for this model's derived properties. The store's filter and query drive the chip
 * selection and the search text, and refreshes go back to the store. An opened order appears
 * either as a popup card (Selected) or, in split mode, beside the list (Shown). Both kinds of card
 * load through one shared cancellation source, so starting a new load cancels the previous one. In
 * split mode a list change queues a deferred resync of Shown, with no more than one pending at a
 * time.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Orders;

/// <summary>
/// Лента заказов. Хозяин — <see cref="OrdersStore"/>: его снимок, его лист,
/// его сеть.
/// </summary>
public sealed partial class OrdersViewModel : ObservableObject
{
    private readonly OrdersStore _store;
    /// <summary>
    /// A caller can supply this runner to decide how deferred work is executed. When none is given,
    /// work is posted to the UI dispatcher.
    /// </summary>
    private readonly Action<Action> _defer;
    /// <summary>
    /// One source serves whichever card is loading. Reload replaces it, and CloseOrder and
    /// DropShown cancel it.
    /// </summary>
    private CancellationTokenSource? _detailCts;

    /// <summary>
    /// Id of the last row opened, kept in both modes, so that SyncShown can find that order in the
    /// store list after a switch to split mode or a list change.
    /// </summary>
    private string? _pickedId;
    /// <summary>
    /// True while a deferred SyncShown is waiting to run; QueueShownSync checks it to avoid
    /// queueing a second one.
    /// </summary>
    private bool _syncQueued;
    public OrdersViewModel(
        OrdersStore store,
        AppSettings? settings = null,
        Action<Action>? defer = null)
    {
        _store = store;
        // По умолчанию отложенное уходит на диспетчер UI.
        _defer = defer ?? (action => Dispatcher.UIThread.Post(action));
        // When no settings are given, _hideRevenue stays false and the footer always shows
        // revenue.
        if (settings is not null)
        {
            _hideRevenue = settings.HideRevenue;
            settings.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.HideRevenue))
                {
                    _hideRevenue = settings.HideRevenue;
                    OnPropertyChanged(nameof(FooterText));
                }
            };
        }
        // Chips must exist before SyncChips, which marks the chip that matches the store's current
        // filter.
        Chips = BuildChips();
        SyncChips();

        // Later changes reach Rows through these handlers; the Rebuild call below fills Rows from
        // the list as it is now.
        _store.Orders.CollectionChanged += OnStoreOrdersChanged;
        _store.PropertyChanged += OnStoreChanged;

        Rebuild();
    }

    /// <summary>Хозяин списка.</summary>
    public OrdersStore Store => _store;

    /// <summary>Лента строк: собирается из листа хозяина и подтягивается за ним.</summary>
    public ObservableCollection<OrderRowViewModel> Rows { get; } = new();

    /// <summary>Чипы статуса — на них нажимают.</summary>
    public ObservableCollection<OrderFilterChip> Chips { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = string.Empty;

    /// <summary>Заказ, открытый во всплывающей карточке.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private OrderDetailViewModel? _selected;

    /// <summary>
    /// Разделённый вид: при включении открытая карточка переезжает в
    /// <see cref="Shown"/>, при выключении <see cref="Shown"/> сбрасывается.
    /// </summary>
    [ObservableProperty]
    private bool _isSplit;

    /// <summary>Заказ, показанный рядом со списком в разделённом виде.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShown), nameof(ShownId))]
    private OrderDetailViewModel? _shown;
    private bool _hideRevenue;

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    public bool IsLoading => _store.IsLoading;
    /// <summary>
    /// Needs IsResolved as well as zero rows and no loading, so a store that has not yet resolved
    /// shows neither the empty state nor the loader.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !_store.IsLoading && _store.IsResolved;
    public bool ShowInitialLoader => Rows.Count == 0 && _store.IsLoading;

    public string EmptyTitle => _store.LastError ?? "Нет заказов";

    public string EmptyDescription =>
        _store.LastError is not null
            ? "Проверьте подключение к серверу и повторите попытку"
            : "За выбранный период заказов не найдено";

    public string EmptyIconKey => _store.LastError is not null ? "IconWarning" : "IconTabOrders";

    /// <summary>Сводка под списком: заказов и выручка.</summary>
    public string FooterText
    {
        get
        {
            // The count includes cancelled rows, but revenue leaves them out. For example, rows
            // totalling 100, 200 and 300, with the 300 cancelled, give a count of 3 and revenue of
            // 300.
            var count = Rows.Count;
            var revenue = 0m;
            foreach (var row in Rows)
                if (!OrderStatuses.IsCancelled(row.Status))
                    revenue += row.Order.Total;

            var text = _hideRevenue
                ? $"{count} {OrdersWord(count)}"
                : $"{count} {OrdersWord(count)} · {Money.Rub(revenue)}";

            // Снимок помечаем, чтобы его не путали с живой лентой.
            return _store.IsFromCache
                ? text + (_store.CachedAt is { } cachedAt
                    ? " · снимок от " + RuFormat.Time(cachedAt)
                    : " · снимок без связи")
                : text;
        }
    }

    /// <summary>Есть ли смысл в полоске внизу: свод по строкам, и/или формат снимка.</summary>
    public bool HasFooter => Rows.Count > 0 || _store.IsFromCache;

    public bool HasSelection => Selected is not null;

    public bool HasShown => Shown is not null;

    /// <summary>Для подсветки выбранной строки в разделённом виде.</summary>
    public string? ShownId => Shown?.Order.Id;

    /// <summary>
    /// Turning split mode on moves an open popup card into Shown as the same instance, without
    /// cancelling its load. SyncShown then lines it up with _pickedId. Turning it off drops Shown
    /// and cancels its load.
    /// </summary>
    partial void OnIsSplitChanged(bool value)
    {
        if (value)
        {
            var detail = Selected;
            if (detail is not null)
            {
                Selected = null;
                Shown = detail;
            }
            SyncShown();
            return;
        }

        DropShown();
    }

    [RelayCommand]
    private Task RefreshAsync() => _store.RefreshAsync();

    [RelayCommand]
    private void OpenOrder(OrderRowViewModel? row)
    {
        if (row is null) return;
        // Recorded before the mode check, so a later switch to split mode still knows which order
        // was picked.
        _pickedId = row.Id;

        if (IsSplit)
        {
            SyncShown();
            return;
        }

        // Иначе — всплывающая карточка.
        var detail = new OrderDetailViewModel(row.Order);
        Selected = detail;
        Reload(detail);
    }

    [RelayCommand]
    private void CloseOrder()
    {
        // Cancels the popup card's load; the shared token would also stop any other load running
        // on it.
        _detailCts?.Cancel();
        _detailCts = null;
        Selected = null;
    }

    /// <summary>
    /// Приводит <see cref="Shown"/> к заказу из листа (`OrdersSplit.ShownOrder`);
    /// нет такого — карточка сбрасывается.
    /// </summary>
    private void SyncShown()
    {
        if (!IsSplit) return;

        // Resolves the order to show from the current store list and _pickedId; a null result
        // means there is nothing to show.
        var shown = OrdersSplit.ShownOrder(_store.Orders, _pickedId);
        if (shown is null)
        {
            DropShown();
            return;
        }

        var detail = Shown;
        // Keeping the same instance for the same id preserves the card's state and any running
        // load.
        if (detail is not null && detail.Order.Id == shown.Id)
        {
            // Тот же заказ — тот же экземпляр; тело подменяем, только если
            // версия из ленты свежее.
            if (OrdersSplit.TakesFeedVersion(detail.Order, shown))
                detail.Order = shown;
            return;
        }

        // Другой (или первый) заказ — новая карточка со своей загрузкой.
        var replacement = new OrderDetailViewModel(shown);
        Shown = replacement;
        // Reload cancels the previous card's load before starting this one.
        Reload(replacement);
    }

    /// <summary>
    /// Откладывает <see cref="SyncShown"/> через <c>_defer</c>; в очереди
    /// бывает не больше одной сверки.
    /// </summary>
    private void QueueShownSync()
    {
        // Outside split mode nothing is queued, and a sync that is already queued absorbs any
        // later requests.
        if (!IsSplit || _syncQueued) return;

        _syncQueued = true;
        _defer(() =>
        {
            // The flag is cleared before SyncShown runs, so a change raised during the sync can
            // queue another pass.
            _syncQueued = false;
            SyncShown();
        });
    }

    private void DropShown()
    {
        // Returning early when nothing is shown keeps a popup card's running load from being
        // cancelled.
        if (Shown is null) return;

        _detailCts?.Cancel();
        _detailCts = null;
        Shown = null;
    }

    /// <summary>Отменяет прежнюю загрузку карточки и запускает новую.</summary>
    private void Reload(OrderDetailViewModel detail)
    {
        _detailCts?.Cancel();
        // Each call creates a new token, so the load of a card that has been replaced sees
        // cancellation.
        _detailCts = new CancellationTokenSource();
        detail.ReloadAsync(_store, _detailCts.Token);
    }

    [RelayCommand]
    private async Task SelectStatusAsync(OrderFilterChip? chip)
    {
        // Clicking the chip that is already active does nothing. Because null equals null,
        // clicking «Все» while no filter is set also returns here.
        if (chip is null || chip.Status == _store.StatusFilter) return;
        // Выделение двигаем сразу — не ждём первой страницы.
        _store.StatusFilter = chip.Status;
        // Moves the chip highlight before the refresh is awaited.
        SyncChips();
        await _store.RefreshAsync();
    }

    /// <summary>
    /// Поиск по введённой строке. Пустая строка сбрасывает поиск.
    /// </summary>
    [RelayCommand]
    private async Task SubmitSearchAsync()
    {
        // Trimmed before comparing, so "abc " after "abc" causes no refresh.
        var q = SearchText.Trim();
        if (q == _store.Query) return;

        _store.Query = q;
        await _store.RefreshAsync();
    }

    [RelayCommand]
    private async Task ClearSearchAsync()
    {
        // The text box is always cleared, but a refresh runs only if the store still had a query.
        SearchText = string.Empty;
        if (_store.Query.Length == 0) return;

        _store.Query = string.Empty;
        await _store.RefreshAsync();
    }

    private static ObservableCollection<OrderFilterChip> BuildChips()
    {
        var all = new ObservableCollection<OrderFilterChip>
        {
            // `Status == StatusFilter` — два `null` равны, так что «Все»
            // выделены, когда фильтра нет.
            new(null, "Все"),
        };
        foreach (var status in OrderStatuses.Filterable)
            all.Add(new OrderFilterChip(status, OrderStatuses.FilterTitle(status)));
        return all;
    }

    private void SyncChips()
    {
        foreach (var chip in Chips)
            chip.IsSelected = chip.Status == _store.StatusFilter;
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(OrdersStore.IsLoading):
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(ShowInitialLoader));
                break;
            case nameof(OrdersStore.LastError):
                OnPropertyChanged(nameof(EmptyTitle));
                OnPropertyChanged(nameof(EmptyDescription));
                OnPropertyChanged(nameof(EmptyIconKey));
                break;
            case nameof(OrdersStore.IsResolved):
                OnPropertyChanged(nameof(IsEmpty));
                break;
            case nameof(OrdersStore.IsFromCache):
            case nameof(OrdersStore.CachedAt):
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(HasFooter));
                break;
            case nameof(OrdersStore.StatusFilter):
                SyncChips();
                break;
            case nameof(OrdersStore.Query):
                // Keeps the search box in step when the store's query changes from somewhere else.
                SearchText = _store.Query;
                break;
        }
    }

    /// <summary>
    /// Assumes Rows matches the store list one-to-one by index, which is why every branch reuses
    /// the event's indexes.
    /// </summary>
    private void OnStoreOrdersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // Строки переносим по одной, не пересобирая весь список.
            case NotifyCollectionChangedAction.Add when e.NewItems is not null:
                for (var i = 0; i < e.NewItems.Count; i++)
                    if (e.NewItems[i] is OrderDto dto)
                        Rows.Insert(e.NewStartingIndex + i, new OrderRowViewModel(dto));
                break;
            case NotifyCollectionChangedAction.Remove when e.OldItems is not null:
                // Removes from the end of the range. With two items at index 5, index 6 goes
                // before index 5; removing forwards would shift the second item away from its
                // index.
                for (var i = e.OldItems.Count - 1; i >= 0; i--)
                    Rows.RemoveAt(e.OldStartingIndex + i);
                break;
            case NotifyCollectionChangedAction.Replace when e.NewItems is not null:
                for (var i = 0; i < e.NewItems.Count; i++)
                    if (e.NewItems[i] is OrderDto dto)
                        Rows[e.NewStartingIndex + i] = new OrderRowViewModel(dto);
                break;
            case NotifyCollectionChangedAction.Move:
                var moved = Rows[e.OldStartingIndex];
                Rows.RemoveAt(e.OldStartingIndex);
                Rows.Insert(e.NewStartingIndex, moved);
                break;
            default:
                // Reset, or any event without item lists, rebuilds all rows. Rebuild sends its own
                // notifications, so return skips a second round.
                Rebuild();
                return;
        }

        NotifyListChanged();
    }

    /// <summary>Сменился знак валюты — строки пересобираются.</summary>
    public void ApplyCurrencySign() => Rebuild();

    private void Rebuild()
    {
        Rows.Clear();
        foreach (var dto in _store.Orders)
            Rows.Add(new OrderRowViewModel(dto));
        NotifyListChanged();
    }

    private void NotifyListChanged()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowInitialLoader));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(HasFooter));

        // Posting through _defer lets the current collection-change notification finish first, and
        // a burst of changes leads to a single sync.
        if (IsSplit)
        {
            // НЕ `SyncShown` здесь — см. `QueueShownSync`.
            QueueShownSync();
        }
    }

    /// <summary>
    /// Picks the noun form for the count from the three forms given.
    /// </summary>
    private static string OrdersWord(int n) => Plural.Pick(n, "заказ", "заказа", "заказов");
}
