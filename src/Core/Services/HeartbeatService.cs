using System.Reflection;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;

namespace EldeVex.Core.Services;

/// <summary>
/// Пульс кассы: раз в минуту, пока есть связь, сообщает серверу версию и сколько записей ждёт в
/// очереди и сколько отвергнуто — так администратор видит кассу с неотправленным.
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private static readonly string Version =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly SyncApi _api;
    private readonly Outbox _outbox;
    private readonly Connectivity _net;
    private readonly Timer _timer;

    public HeartbeatService(SyncApi api, Outbox outbox, Connectivity net)
    {
        _api = api;
        _outbox = outbox;
        _net = net;
        _timer = new Timer(_ => _ = BeatAsync(), null, TimeSpan.FromSeconds(5), Interval);
    }

    public void Dispose() => _timer.Dispose();

    private async Task BeatAsync()
    {
        if (!_net.IsOnlineNow) return;
        try
        {
            await _api.HeartbeatAsync(new HeartbeatRequestDto
            {
                AppVersion = Version,
                Pending = _outbox.Pending.Count(),
                Failed = _outbox.Failed.Count,
            });
        }
        catch (Exception ex)
        {
            // A missed beat is harmless; ApiClient has already told Connectivity.
            AppLog.Debug("heartbeat", ex.Message);
        }
    }
}
