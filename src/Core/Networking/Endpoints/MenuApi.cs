/*
 * Reads the menu and creates menu sections under one root; both calls throw a decoding error on an
 * empty response.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Меню точки и его разделы.</summary>
public sealed class MenuApi
{
    private const string Root = "/api/cashier/menu/";
    private readonly ApiClient _client;

    public MenuApi(ApiClient client) => _client = client;

    public async Task<MenuResponseDto> MenuAsync(CancellationToken ct = default)
        => await _client.GetAsync<MenuResponseDto>(Root, ct) ?? throw ApiException.Decoding("в ответе нет меню");

    /// <summary>
    /// The title is trimmed before sending, so spaces around it never reach the server.
    /// </summary>
    public async Task<MenuSectionDto> CreateSectionAsync(string title, CancellationToken ct = default)
        => await _client.PostAsync<MenuSectionDto>(Root + "sections/",
               new CreateMenuSectionRequestDto { Title = title.Trim() }, cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет раздела");
}
