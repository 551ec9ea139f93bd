/*
 * Maps fiscal task operations onto FiscalApi calls. A claim sends one id and yields that task only
 * when the server lists it as claimed. Renewal reuses the claim endpoint. Release posts a single
 * id with an optional problem text, rc and burn flag.
 */
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Production <see cref="IFiscalTaskGateway"/> backed by the realtime
/// <see cref="FiscalApi"/> endpoints.
/// </summary>
internal sealed class ApiFiscalTaskGateway : IFiscalTaskGateway
{
    /// <summary>The web server caps a release <c>Problem</c> at 300 characters; longer is a 422.</summary>
    private const int ProblemMaxChars = 300;

    private readonly FiscalApi m_api;

    public ApiFiscalTaskGateway(FiscalApi api) => this.m_api = api;

    public async Task<IReadOnlyList<FiscalTaskDto>> ListAsync()
        => (await this.m_api.TasksAsync().ConfigureAwait(false)).Results;

    public async Task<FiscalTaskDto?> ClaimAsync(string id)
    {
        FiscalTaskClaimResponseDto resp = await this.m_api.ClaimTasksAsync([id]).ConfigureAwait(false);
        // A task returned in Tasks but missing from Claimed counts as not won, so the result is
        // null.
        return resp.Claimed.Contains(id) ? resp.Tasks.FirstOrDefault(t => t.Id == id) : null;
    }

    /// <summary>
    /// The claim response is discarded here, and the returned Task completes when the call does.
    /// </summary>
    public Task RenewAsync(IReadOnlyList<string> ids) => this.m_api.ClaimTasksAsync(ids);

    /// <summary>
    /// Problem keeps its first 300 characters, so a 450-character text is sent as 300. A false burn
    /// is sent as null rather than false.
    /// </summary>
    public Task ReleaseAsync(string id, string? problem, string? rc, bool burn)
        => this.m_api.ReleaseTasksAsync(new FiscalTaskReleaseRequestDto
        {
            Ids = [id],
            Problem = problem is { Length: > ProblemMaxChars } p ? p[..ProblemMaxChars] : problem,
            Rc = rc,
            Burn = burn ? true : null,
        });
}
