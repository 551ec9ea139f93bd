using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>
/// Это устройство — экран гостя: показывает на всё окно заказ кассы, выбранной в настройках,
/// читая её снимок с сервера. Пока касса не выбрана — список касс, публикующих экран.
/// Выход из режима (тройной клик или удержание в углу) открывает настройки.
/// </summary>
public sealed partial class RemoteDisplayViewModel : ObservableObject, IDisposable
{
    /// <summary>Как часто перечитывается снимок кассы.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly CustomerDisplayApi _api;
    private readonly AppSettings _settings;
    private readonly AuthStore _auth;
    private readonly CustomerDisplayBranding _branding;
    private readonly Action _openSettings;
    private readonly CancellationTokenSource _stop = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string? _problem;

    public RemoteDisplayViewModel(CustomerDisplayApi api, AppSettings settings, AuthStore auth,
        CustomerDisplayBranding branding, Action openSettings)
    {
        _api = api;
        _settings = settings;
        _auth = auth;
        _branding = branding;
        _openSettings = openSettings;
        Screen = new GuestScreen(branding);
        _branding.Changed += OnBrandingChanged;
        _ = PollAsync(_stop.Token);
    }

    public GuestScreen Screen { get; }

    /// <summary>Кассы, из которых можно выбрать (кроме этого устройства).</summary>
    public ObservableCollection<CustomerDisplaySourcesResponseDto.DisplaySource> Sources { get; } = new();

    public bool NeedsSource => string.IsNullOrEmpty(_settings.CustomerDisplaySource);

    public bool HasProblem => Problem is not null;

    /// <summary>Один шаг: снимок выбранной кассы, а без выбора — список касс.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            if (_settings.CustomerDisplaySource is { Length: > 0 } source)
            {
                var snapshot = await _api.SnapshotAsync(source, _stop.Token);
                UiThread.Post(() =>
                {
                    Screen.Show(snapshot?.State ?? CustomerDisplayStateDto.Idle);
                    Problem = null;
                });
                return;
            }
            var list = await _api.SourcesAsync(_stop.Token);
            UiThread.Post(() =>
            {
                Sources.Clear();
                foreach (var item in list.Results.Where(s => s.Source != _auth.DeviceId))
                    Sources.Add(item);
                Problem = Sources.Count == 0
                    ? "Ни одна касса ещё не публикует экран гостя: включите публикацию в настройках кассы."
                    : null;
            });
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            UiThread.Post(() => Problem = ex.Message);
        }
    }

    [RelayCommand]
    private void SelectSource(CustomerDisplaySourcesResponseDto.DisplaySource? source)
    {
        if (source is null) return;
        _settings.CustomerDisplaySource = source.Source;
        _settings.CustomerDisplaySourceName = source.SourceName;
        OnPropertyChanged(nameof(NeedsSource));
        _ = RefreshAsync();
    }

    /// <summary>Жест выхода: режим экрана гостя снимается, открываются настройки.</summary>
    [RelayCommand]
    private void Leave()
    {
        _settings.CustomerDisplayMode = CustomerDisplayMode.Local;
        _openSettings();
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RefreshAsync();
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void OnBrandingChanged() => UiThread.Post(() => Screen.Show(Screen.State));

    public void Dispose()
    {
        _branding.Changed -= OnBrandingChanged;
        _stop.Cancel();
        _stop.Dispose();
    }
}
