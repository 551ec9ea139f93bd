/*
 * Loads the menu board with a GET and saves changes with a PATCH on the same path. Each call
 * returns the board and throws a decoding error when the response is empty.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Меню-борд точки: показ меню на экране и по QR.</summary>
public sealed class MenuBoardApi
{
    private const string Root = "/api/cashier/menu-board/";
    private readonly ApiClient _client;

    public MenuBoardApi(ApiClient client) => _client = client;

    public async Task<MenuBoardDto> GetAsync(CancellationToken ct = default)
        => await _client.GetAsync<MenuBoardDto>(Root, ct) ?? throw ApiException.Decoding("в ответе нет меню-борда");

    public async Task<MenuBoardDto> SaveAsync(UpdateMenuBoardRequestDto body, CancellationToken ct = default)
        => await _client.PatchAsync<MenuBoardDto>(Root, body, null, ct)
           ?? throw ApiException.Decoding("в ответе нет меню-борда");
}
