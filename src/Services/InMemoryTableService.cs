/*
 * Keeps a table list in memory that is shared under one lock and seeded by the constructor with
 * eight Hall tables and four takeaway tables on the TableLayout grid. Loads return a copy, while
 * moves, adds and deletes change the list directly and finish at once, with no cache or network.
 */
using EldeVex.Core.Models;
using EldeVex.Features.Hall;

namespace EldeVex.Services;

/// <summary>
/// Demo floor plan kept in memory, with a few seeded tables and no backend.
/// </summary>
public sealed class InMemoryTableService : ITableService
{
    private readonly List<TableViewModel> _tables = new List<TableViewModel>();
    private readonly System.Threading.Lock _gate = new System.Threading.Lock();

    public InMemoryTableService()
    {
        Seed();
    }

    /// <inheritdoc />
    public bool LastLoadFromCache => false;

    /// <inheritdoc />
    public IReadOnlyList<TableViewModel>? LoadCached() => null;

    /// <inheritdoc />
    public Task<IReadOnlyList<TableViewModel>> LoadAllAsync(CancellationToken ct = default)
    {
        // The copy is taken under the lock, so later adds or deletes never change a list a caller
        // already holds.
        lock (_gate) return Task.FromResult<IReadOnlyList<TableViewModel>>(_tables.ToList());
    }

    /// <inheritdoc />
    public Task CommitMoveAsync(TableViewModel table, double normalizedX, double normalizedY, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var vm = _tables.FirstOrDefault(t => t.Id == table.Id);
            // A table no longer in the list, for example one already deleted, is ignored.
            if (vm is not null) { vm.NormalizedX = normalizedX; vm.NormalizedY = normalizedY; }
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<TableViewModel> AddTableAsync(TableZone zone, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Picking the number and adding the table share one lock, so concurrent adds cannot
            // reuse a number. With Hall seeded 1–8, the next is 9: index 8 gives column 0, row 2,
            // so (0.18, 0.22 + 0.40 = 0.62).
            var number = TableLayout.NextFreeNumber(_tables, zone);
            var (gridX, gridY) = TableLayout.GridPosition(number, zone);
            var vm = new TableViewModel(Guid.NewGuid(), number, zone, gridX, gridY,
                isOccupied: false, isPaidFromApp: false, total: 0);
            _tables.Add(vm);
            return Task.FromResult<TableViewModel>(vm);
        }
    }

    /// <inheritdoc />
    public Task DeleteTableAsync(TableViewModel table, CancellationToken ct = default)
    {
        // Matching is by Id, so removing an unknown table does nothing.
        lock (_gate) _tables.RemoveAll(t => t.Id == table.Id);
        return Task.CompletedTask;
    }

    private void Seed()
    {
        for (var i = 0; i < 8; i++)
        {
            var (gridX, gridY) = TableLayout.GridPosition(i + 1, TableZone.Hall);
            var vm = new TableViewModel(Guid.NewGuid(), i + 1, TableZone.Hall, gridX, gridY,
                isOccupied: false, isPaidFromApp: false, total: 0);
            // The loop index is the number minus one, so Hall tables 2, 3 and 6 start occupied,
            // and table 6 is also paid from the app.
            if (i == 1) { vm.IsOccupied = true; vm.Total = 2480; }
            if (i == 2) { vm.IsOccupied = true; vm.Total = 890; }
            if (i == 5) { vm.IsOccupied = true; vm.IsPaidFromApp = true; vm.Total = 5320; }
            _tables.Add(vm);
        }
        for (var i = 0; i < 4; i++)
        {
            var (gridX, gridY) = TableLayout.GridPosition(i + 1, TableZone.Takeaway);
            var vm = new TableViewModel(Guid.NewGuid(), i + 1, TableZone.Takeaway, gridX, gridY,
                isOccupied: false, isPaidFromApp: false, total: 0);
            if (i == 0) { vm.IsOccupied = true; vm.Total = 1290; }
            _tables.Add(vm);
        }
    }
}
