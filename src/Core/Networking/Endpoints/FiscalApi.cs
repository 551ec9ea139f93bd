/*
 * Client for the fiscal device endpoints under one root: listing tasks, claiming them, releasing
 * them and posting printed documents. Listing and claiming turn an empty response into an empty
 * DTO. Release hands a null response straight to the caller. A document post without an
 * acknowledgement throws a decoding error.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Фискальные задания для ФР этой кассы и отчёт о пробитых документах.</summary>
public sealed class FiscalApi
{
    private const string Root = "/api/fiscal/device/";
    private readonly ApiClient _client;

    public FiscalApi(ApiClient client) => _client = client;

    public async Task<FiscalTasksResponseDto> TasksAsync()
        => await _client.GetAsync<FiscalTasksResponseDto>(Root + "tasks/") ?? new FiscalTasksResponseDto();

    /// <summary>Берёт задания (или продлевает уже взятые).</summary>
    public async Task<FiscalTaskClaimResponseDto> ClaimTasksAsync(IReadOnlyList<string> ids)
        => await _client.PostAsync<FiscalTaskClaimResponseDto>(Root + "tasks/claim",
               new FiscalTaskIdsRequestDto { Ids = ids.ToList() })
           ?? new FiscalTaskClaimResponseDto();

    public Task<FiscalTaskReleaseResponseDto?> ReleaseTasksAsync(FiscalTaskReleaseRequestDto body)
        => _client.PostAsync<FiscalTaskReleaseResponseDto>(Root + "tasks/release", body);

    /// <summary>
    /// The acknowledgement is required, so an empty body counts as an error rather than a default.
    /// </summary>
    public async Task<FiscalDocumentAckDto> PostDocumentAsync(FiscalDocumentRequestDto body)
        => await _client.PostAsync<FiscalDocumentAckDto>(Root + "documents", body)
           ?? throw ApiException.Decoding("в ответе нет подтверждения документа");
}
