using System.Linq;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Features.Hall;

namespace EldeVex.Services;

/// <summary>
/// Tables for the hall, loaded from the backend. A row without a usable position
/// gets its slot from the zone grid in <see cref="TableLayout"/>, so tables are
/// never drawn stacked at 0,0. The last loaded rows are kept in a local cache
/// and used when the backend cannot be reached.
/// </summary>
public sealed class HttpTableService : ITableService
{
    /// <summary>Seat default when the backend row has none. Only used for new tables.</summary>
    private const int DefaultCapacity = 4;
    private const string CacheKey = "tables";

    private readonly TablesApi _api;
    private readonly LocalCache? _cache;
    private readonly Outbox? _outbox;
    private readonly Connectivity? _net;

    private readonly List<TableViewModel> _snapshot = new List<TableViewModel>();
    private readonly System.Threading.Lock _gate = new System.Threading.Lock();
    private List<TableDto> _dtos = new();

    public HttpTableService(TablesApi api, LocalCache? cache = null, Outbox? outbox = null, Connectivity? net = null)
    {
        _api = api;
        _cache = cache;
        _outbox = outbox;
        _net = net;
    }

    /// <summary>True when the last load was a cached snapshot.</summary>
    public bool LastLoadFromCache { get; private set; }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TableViewModel>> LoadAllAsync(CancellationToken ct = default)
    {
        try
        {
            var dtos = await _api.ListAsync(ct);
            LastLoadFromCache = false;

            // Only rows without a usable position get the grid preset pushed back;
            // a stored position keeps its place.
            var needsPositionSync = new List<TableViewModel>();
            // Positions are pushed one at a time in load order, after the snapshot is already set.
            var tables = Materialize(dtos.ToList(), needsPositionSync);
            WriteCache();
            foreach (var t in needsPositionSync)
                await PushPositionAsync(t, t.NormalizedX, t.NormalizedY, ct);
            return tables;
        }
        catch (ApiException ex) when (ex.IsOutage)
        {
            var cached = ReadCache();
            // With no cached copy, the outage exception reaches the caller unchanged.
            if (cached is null) throw;
            LastLoadFromCache = true;
            return Materialize(cached, null);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<TableViewModel>? LoadCached()
    {
        var cached = ReadCache();
        if (cached is null) return null;
        LastLoadFromCache = true;
        return Materialize(cached, null);
    }

    private List<TableViewModel> Materialize(List<TableDto> dtos, List<TableViewModel>? needsPositionSync)
    {
        var list = new List<TableViewModel>(dtos.Count);
        foreach (var dto in dtos)
        {
            // Skipped rows are only left out of the view. They stay in _dtos and so stay in the
            // cache.
            if (!dto.IsActive) continue;  // deactivated tables are not rendered

            var zone = dto.Zone.FromBackend();
            // A number that does not parse becomes 0, which GridPosition puts in the zone's first
            // cell.
            var number = int.TryParse(dto.Number, out var n) ? n : 0;
            var (nx, ny, sync) = TableLayout.Normalize(dto.PositionX, dto.PositionY, number, zone);
            var vm = new TableViewModel(
                Guid.NewGuid(), number, zone,
                nx, ny,
                IsOccupied(dto), dto.CurrentOrder?.IsPaid ?? false,
                dto.CurrentOrder?.Total ?? 0,
                serverId: dto.Id);
            list.Add(vm);
            if (sync) needsPositionSync?.Add(vm);
        }

        // The snapshot and the backend rows are swapped under one lock, so readers never see one
        // list from the new load and the other from the old.
        lock (_gate)
        {
            _dtos = dtos;
            _snapshot.Clear();
            _snapshot.AddRange(list);
        }
        return list;
    }

    /// <inheritdoc />
    public async Task CommitMoveAsync(TableViewModel table, double normalizedX, double normalizedY, CancellationToken ct = default)
    {
        // The new position is applied locally and cached before any send. It stays even if the
        // send later throws, and it applies to tables without a server id.
        RememberPosition(table, normalizedX, normalizedY);

        var serverId = table.ServerId;
        if (string.IsNullOrEmpty(serverId)) return;

        // While a move is still queued, later moves are queued too, so the
        // replay keeps them in order.
        if (_outbox is not null && ((_net is not null && !_net.IsOnlineNow) || _outbox.HasPendingOf(OutboxKind.MoveTable)))
        {
            EnqueueMove(table, serverId, normalizedX, normalizedY);
            return;
        }

        try
        {
            // Errors other than an outage propagate, and the local position has already changed.
            await _api.UpdateAsync(serverId, normalizedX, normalizedY, ct: ct);
        }
        catch (ApiException ex) when (ex.IsOutage && _outbox is not null)
        {
            EnqueueMove(table, serverId, normalizedX, normalizedY);
        }
    }

    /// <inheritdoc />
    public async Task<TableViewModel> AddTableAsync(TableZone zone, CancellationToken ct = default)
    {
        RequireOnline("Добавить стол");

        int number;
        // The number comes from the local snapshot. The server's number wins below if it parses.
        lock (_gate) number = TableLayout.NextFreeNumber(_snapshot, zone);
        var (gridX, gridY) = TableLayout.GridPosition(number, zone);

        var dto = await _api.CreateAsync(number, zone.BackendValue(), DefaultCapacity, gridX, gridY, ct);
        // The server's stored position is used when it is valid. A grid default here is not pushed
        // back.
        var (nx, ny, _) = TableLayout.Normalize(dto.PositionX, dto.PositionY, number, zone);

        var vm = new TableViewModel(
            Guid.NewGuid(), int.TryParse(dto.Number, out var n) ? n : number, dto.Zone.FromBackend(),
            nx, ny, false, false, 0,
            serverId: dto.Id);

        lock (_gate)
        {
            _snapshot.Add(vm);
            // Any row with the same id is dropped first, so the list never holds two rows for one
            // table.
            _dtos.RemoveAll(d => string.Equals(d.Id, dto.Id, StringComparison.Ordinal));
            _dtos.Add(dto);
        }
        WriteCache();
        return vm;
    }

    /// <inheritdoc />
    public async Task DeleteTableAsync(TableViewModel table, CancellationToken ct = default)
    {
        var id = table.ServerId;
        // A table with no server id is removed locally without needing a connection.
        if (!string.IsNullOrEmpty(id))
        {
            RequireOnline("Убрать стол");
            // The server call comes first. If it throws, the snapshot and cache are left as they
            // were.
            await _api.DeactivateAsync(id, ct);
        }

        lock (_gate)
        {
            _snapshot.RemoveAll(t => t.Id == table.Id);
            if (!string.IsNullOrEmpty(id))
                _dtos.RemoveAll(d => string.Equals(d.Id, id, StringComparison.Ordinal));
        }
        WriteCache();
    }

    private async Task PushPositionAsync(
        TableViewModel table, double normalizedX, double normalizedY, CancellationToken ct)
    {
        var serverId = table.ServerId;
        if (string.IsNullOrEmpty(serverId)) return;
        await _api.UpdateAsync(serverId, normalizedX, normalizedY, ct: ct);
    }

    /// <summary>
    /// Called only where _outbox has been checked to be non-null.
    /// </summary>
    private void EnqueueMove(TableViewModel table, string serverId, double x, double y)
        => _outbox!.EnqueueMove(new OutboxOperation
        {
            Kind = OutboxKind.MoveTable,
            TableId = serverId,
            MoveX = x,
            MoveY = y,
            Title = table.TableTitle,
        });

    private void RememberPosition(TableViewModel table, double x, double y)
    {
        lock (_gate)
        {
            var vm = _snapshot.FirstOrDefault(t => t.Id == table.Id);
            if (vm is not null)
            {
                vm.NormalizedX = x;
                vm.NormalizedY = y;
            }

            var id = table.ServerId;
            if (!string.IsNullOrEmpty(id))
            {
                var dto = _dtos.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));
                if (dto is not null) { dto.PositionX = x; dto.PositionY = y; }
            }
        }
        // This runs outside the gate. WriteCache takes its own copy under the lock.
        WriteCache();
    }

    /// <summary>
    /// The server assigns table numbers and the layout is shared by all cashiers,
    /// so adding or removing a table is refused while offline.
    /// </summary>
    private void RequireOnline(string action)
    {
        // Without a Connectivity instance, this check always passes and the API call decides.
        if (_net is not null && !_net.IsOnlineNow)
            throw ApiException.Offline(
                $"{action} можно только при связи с сервером: номер и место стола выдаёт сервер, расстановка общая для всех касс.");
    }

    private List<TableDto>? ReadCache() => _cache?.Read<TablesFile>(CacheKey)?.Tables;

    private void WriteCache()
    {
        if (_cache is null) return;
        List<TableDto> snapshot;
        // The list is copied under the lock so the cache write runs outside it.
        lock (_gate) snapshot = _dtos.ToList();
        _cache.Write(CacheKey, new TablesFile { Tables = snapshot });
    }

    private static bool IsOccupied(TableDto dto)
        => dto.HasOrder || string.Equals(dto.Status, "occupied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shape of the cached table list.
    /// </summary>
    public sealed class TablesFile
    {
        public List<TableDto> Tables { get; set; } = new();
    }
}
