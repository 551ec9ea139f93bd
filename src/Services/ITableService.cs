using EldeVex.Core.Models;
using EldeVex.Features.Hall;

namespace EldeVex.Services;

/// <summary>Столы зала: загрузка, перенос, добавление и удаление.</summary>
public interface ITableService
{
    /// <summary>Последняя загрузка взята из локального кэша, а не с сервера.</summary>
    bool LastLoadFromCache { get; }

    IReadOnlyList<TableViewModel>? LoadCached();

    Task<IReadOnlyList<TableViewModel>> LoadAllAsync(CancellationToken ct = default);

    Task CommitMoveAsync(TableViewModel table, double normalizedX, double normalizedY, CancellationToken ct = default);

    Task<TableViewModel> AddTableAsync(TableZone zone, CancellationToken ct = default);

    Task DeleteTableAsync(TableViewModel table, CancellationToken ct = default);
}
