using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Фискальные задания сервера для этой кассы: список, взятие, продление и возврат в очередь.
/// </summary>
internal interface IFiscalTaskGateway
{
    /// <summary>Открытые задания заведения.</summary>
    Task<IReadOnlyList<FiscalTaskDto>> ListAsync();

    /// <summary>Берёт задание; null — сервер его этой кассе не отдал.</summary>
    Task<FiscalTaskDto?> ClaimAsync(string id);

    /// <summary>Продлевает уже взятые задания.</summary>
    Task RenewAsync(IReadOnlyList<string> ids);

    /// <summary>Возвращает задание в очередь с причиной; <paramref name="burn"/> — попытка израсходована.</summary>
    Task ReleaseAsync(string id, string? problem, string? rc, bool burn);
}
