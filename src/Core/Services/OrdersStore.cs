using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;
using EldeVex.Core.Offline;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;

namespace EldeVex.Core.Services;

/// <summary>
/// Cashier queue state: first page of orders, server search.
/// Client side shows what it has; server side filters.
/// </summary>
public sealed partial class OrdersStore : ObservableObject
{
    private readonly OrdersApi _api;
    private readonly LocalCache? _cache;
    private readonly Connectivity? _net;

    public ObservableCollection<OrderDto> Orders { get; } = new();

    [ObservableProperty] private bool _isFromCache;
    [ObservableProperty] private DateTimeOffset? _cachedAt;
    [ObservableProperty] private int _total;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _lastError;
    [ObservableProperty] private string _query = string.Empty;

    /// <summary>
    /// True once the orders tab has resolved for this seat. Lets the VM tell "nothing
    /// here yet" apart from "couldn't reach the server" on the very first load — when a
    /// refresh fails and nothing was cached, <see cref="LastError"/> is all that's left
    /// to say so.
    /// </summary>
    [ObservableProperty] private bool _isResolved;
    [ObservableProperty] private OrderStatus? _statusFilter;

    // The page as fetched, before any filter — so cache and new-order detection see
    // everything the server sent, not just what's on screen right now.
    private List<OrderDto> _unfiltered = new();

    private const int PageSize = 200;
    // One key for the active list, not per query/filter — whatever was on screen last is
    // what comes back. The list is tiny, so there's nothing gained by eight copies of it.
    private const string CacheKey = "orders";

    public OrdersStore(OrdersApi api, LocalCache? cache = null, Connectivity? net = null)
    {
        _api = api;
        _cache = cache;
        _net = net;

        // Paint whatever is on disk before the first fetch lands — the cashier board is
        // the last thing that should ever appear empty with a seat already paired.
        var snapshot = _cache?.Read<OrdersListResponseDto>(CacheKey);
        if (snapshot is not null)
        {
            _unfiltered = snapshot.Results;
            // Sets the backing field directly, so no change notification is raised. Nothing can be
            // subscribed yet while the constructor runs.
            _cachedAt = _cache!.WrittenAt(CacheKey);
        }
    }

    /// <summary>
    /// Called (at most once per refresh) with the first order that wasn't on screen before.
    /// Raised from the store and not the VM, so the first notification a cashier ever gets
    /// actually fires instead of being eaten by whatever filter the page was using at the time.
    /// </summary>
    public event Action<OrderDto>? OrderArrived;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // No network and something to show: show what came before instead of
        // "Couldn't reach the server".
        if (_net is not null && !_net.IsOnlineNow && (_unfiltered.Count > 0 || IsResolved))
        {
            ShowFromCache();
            return;
        }

        IsLoading = true;
        try
        {
            // Only an unfiltered first page is worth keeping on disk: a filtered or searched
            // result would overwrite the full list with a subset, and restoring that on the
            // next launch would look like the seat lost everything regardless of what the
            // server has.
            var keep = StatusFilter is null && string.IsNullOrWhiteSpace(Query);
            var resp = await _api.ListAsync(new OrdersApi.ListFilters(
                Status: StatusFilter is { } s ? OrderStatuses.ApiValue(s) : null,
                Q: Query,
                Limit: PageSize, Offset: 0), ct);
            // A filtered fetch leaves _unfiltered as it was. Offline filtering then works from the
            // last unfiltered page, not from this subset.
            if (keep)
            {
                _unfiltered = resp.Results;
                _cache?.Write(CacheKey, resp);
            }

            Replace(resp.Results);
            // This is the server's count, which can exceed the rows shown, because only the first
            // PageSize orders are fetched.
            Total = resp.Count;
            LastError = null;
            IsResolved = true;
            IsFromCache = false;
            CachedAt = null;
        }
        catch (OperationCanceledException) { /* view went away mid-request — not an error */ }
        catch (Exception ex)
        {
            // Network or parse failure — keep showing what we last had rather than blanking
            // the board during a transient blip, but say so. A blank list with no explanation
            // is indistinguishable from "no active orders".
            if (_unfiltered.Count > 0 && !IsResolved) ShowFromCache();
            else LastError = ex.Message;
        }
        finally { IsLoading = false; }
    }

    // The saved page, filtered on this side the way the server would have: by status,
    // then by order number or by the digits of the client's phone.
    private void ShowFromCache()
    {
        IEnumerable<OrderDto> rows = _unfiltered;
        if (StatusFilter is { } status)
            rows = rows.Where(o => OrderStatuses.Parse(o.Status) == status);

        var q = Query.Trim();
        if (q.Length > 0)
        {
            // Phone matching compares digits only. For example, the query "+7 (900)" becomes
            // "7900". Order numbers are matched against the trimmed query as typed, so "12"
            // matches order 312.
            var digits = new string(q.Where(char.IsDigit).ToArray());
            rows = rows.Where(o => o.Number.ToString().Contains(q, StringComparison.Ordinal)
                || (digits.Length > 0 && o.ClientPhone is { } phone
                    && new string(phone.Where(char.IsDigit).ToArray()).Contains(digits, StringComparison.Ordinal)));
        }

        var shown = rows.ToList();
        // Rows shown from the cache never raise OrderArrived.
        Replace(shown, announce: false);
        Total = shown.Count;
        LastError = null;
        IsResolved = true;
        IsFromCache = true;
        // ??= keeps the timestamp already read in the constructor instead of reading it again.
        CachedAt ??= _cache?.WrittenAt(CacheKey);
    }

    public async Task<OrderDto> LoadOrderAsync(string id, CancellationToken ct = default)
    {
        var order = await _api.GetAsync(id, ct);
        ApplyUpdate(order);
        return order;
    }

    /// <summary>Patch one order in place, or add it if it's not on screen.</summary>
    public void ApplyUpdate(OrderDto order)
    {
        for (var i = 0; i < Orders.Count; i++)
        {
            if (Orders[i].Id == order.Id)
            {
                // An in-place replace keeps the row's position. Total is unchanged because the
                // order was already counted.
                Orders[i] = order;
                return;
            }
        }
        // An order for a queue we're viewing — but it isn't there yet, so it came
        // in this session. Put it on top rather than waiting for the next full fetch.
        Orders.Insert(0, order);
        // Keeps Total in step with the inserted row, because no refetch has recounted it.
        Total++;
    }

    public void Reset()
    {
        Orders.Clear();
        _unfiltered = new();
        Total = 0;
        LastError = null;
        IsResolved = false;
        IsFromCache = false;
        CachedAt = null;
        StatusFilter = null;
        Query = string.Empty;
        // Removes the saved list so a later store or refresh cannot restore the previous seat's
        // orders.
        _cache?.Delete(CacheKey);
    }

    private void Replace(List<OrderDto> fresh, bool announce = true)
    {
        // Captured before the loops below rewrite in place — this is what tells a new
        // order apart from one that merely got repaired. Only once the board has
        // resolved before: on first load every order that's there is new, but that's
        // the initial state of the seat, not something that just came through.
        var known = announce && IsResolved
            ? new HashSet<string>(Orders.Select(o => o.Id)) : null;

        // Anything no newer than the newest order on screen is not new, whether or not
        // it was on screen. Missing one of those is recoverable on the next refresh;
        // announcing one wrongly is not, so this errs toward silence.
        var newestKnown = Orders.Count > 0 ? Orders.Max(o => o.CreatedAt) : DateTimeOffset.MinValue;

        for (var i = 0; i < fresh.Count; i++)
        {
            if (i < Orders.Count)
            {
                // Rows whose Id and UpdatedAt both match are left untouched, so unchanged orders
                // raise no collection change.
                if (Orders[i].Id != fresh[i].Id || Orders[i].UpdatedAt != fresh[i].UpdatedAt)
                    Orders[i] = fresh[i];
            }
            else
            {
                Orders.Add(fresh[i]);
            }
        }

        // Trims from the end, because the loop above has already placed every fresh row at its
        // index.
        while (Orders.Count > fresh.Count)
            Orders.RemoveAt(Orders.Count - 1);

        if (known is null) return;
        // UpdatedAt would work for a fresh order too, but created_at already is "when
        // this appeared" and doesn't need a minute's head start. An old order coming
        // back through as a refetch is still filtered out by the set above — this only
        // decides something is *new*, never that it should be shown.
        foreach (var o in fresh)
            if (!known.Contains(o.Id) && o.CreatedAt > newestKnown) OrderArrived?.Invoke(o);
    }
}
