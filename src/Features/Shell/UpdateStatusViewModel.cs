using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Services;

namespace EldeVex.Features.Shell;

/// <summary>
/// Обновления, в том виде, в котором их должен видеть администратор: не номер версии, а
/// что происходит и что от него нужно.
///
/// Лежит в Shell, а не в Settings, потому что нужен в двух местах сразу: вкладке
/// «Обновление» в настройках и плашке поверх кассы. Одна модель, два вида.
/// </summary>
public sealed partial class UpdateStatusViewModel : ObservableObject, IDisposable
{
    private const string FooterNote = "Новые версии скачиваются сами в фоне и ставятся при закрытии кассы — перезапускать посреди смены ничего не нужно.";

    private readonly UpdateService _updates;

    /// <summary>Версия, которую администратор попросил убрать с глаз — до следующей.</summary>
    private string? _dismissedVersion;

    private bool _disposed;

    [ObservableProperty]
    private bool _isBannerVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheck))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestartAndApplyCommand))]
    private bool _isReady;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isUpToDate;

    [ObservableProperty]
    private string _bannerTitle = string.Empty;

    [ObservableProperty]
    private string _bannerDetail = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _footerText = FooterNote;

    public UpdateStatusViewModel(UpdateService updates)
    {
        _updates = updates;
        // The service's event keeps a reference to this model until Dispose removes the handler.
        _updates.PropertyChanged += OnUpdatesChanged;
        // Fill every field from the current state at once; otherwise the view shows blanks until
        // the service next raises a change.
        Recompute();
    }

    public string CurrentVersion => _updates.CurrentVersion;

    /// <summary>
    /// Обновлений нет вовсе, когда приложение запущено не из установщика: из исходников,
    /// из папки разработчика. Не скрываем галочку — показываем, что и почему.
    /// </summary>
    public bool IsSupported => _updates.IsSupported;

    public bool CanCheck => IsSupported && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => _updates.CheckAsync(manual: true);

    [RelayCommand(CanExecute = nameof(IsReady))]
    private void RestartAndApply() => _updates.RestartAndApply();

    [RelayCommand]
    private void DismissBanner()
    {
        // Only this version is hidden. A newer version differs from the stored string and brings
        // the banner back. With no available version, null is stored, which never hides a banner.
        _dismissedVersion = _updates.AvailableVersion;
        Recompute();
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing, so the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _updates.PropertyChanged -= OnUpdatesChanged;
    }

    private void OnUpdatesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Прогресс бежит часто — перестраивать всё на каждом шаге дорого и мигает.
        if (e.PropertyName == nameof(UpdateService.Progress))
        {
            Progress = _updates.Progress;
            // Progress events outside Downloading move the bar but leave the status line that
            // Recompute set.
            if (IsDownloading) StatusText = DownloadingText();
            return;
        }

        if (e.PropertyName == nameof(UpdateService.LastCheckedAt))
        {
            // The check time affects only the footer, so the state fields are not recomputed.
            FooterText = Footer();
            return;
        }

        Recompute();
    }

    private void Recompute()
    {
        var state = _updates.State;
        var version = _updates.AvailableVersion;

        // Busy covers both checking and downloading. Through CanCheck it disables the check
        // command in either state.
        IsBusy = state is UpdateState.Checking or UpdateState.Downloading;
        IsDownloading = state == UpdateState.Downloading;
        IsReady = state == UpdateState.Ready;
        HasError = state == UpdateState.Failed;
        IsUpToDate = state == UpdateState.UpToDate;
        Progress = _updates.Progress;
        FooterText = Footer();

        StatusText = state switch
        {
            UpdateState.Unsupported => "Недоступно: касса запущена не из установщика",
            UpdateState.Idle => "Ещё не проверялось",
            UpdateState.Checking => "Проверяем…",
            UpdateState.UpToDate => "Установлена последняя версия",
            UpdateState.Downloading => DownloadingText(),
            UpdateState.Ready => $"Версия {version} скачана — установится при перезапуске кассы",
            UpdateState.Failed => $"Не удалось проверить: {_updates.Error ?? "неизвестная ошибка"}",
            _ => string.Empty,
        };

        // Плашка — только когда обновление скачано и его ещё не сбрасывали. До этого
        // администратору показывать нечего: ничего делать он не может.
        var showBanner = state == UpdateState.Ready
            && version is not null
            && !string.Equals(version, _dismissedVersion, StringComparison.Ordinal);

        // Title and detail are set before visibility, so the banner never appears with text from
        // an earlier version. When hidden, they keep their last values.
        if (showBanner)
        {
            BannerTitle = $"Обновление {version} готово к установке";
            BannerDetail = "Установится само при закрытии кассы. Можно перезапустить сейчас — когда за кассой никого нет.";
        }

        IsBannerVisible = showBanner;
    }

    private string DownloadingText()
    {
        return $"Загружается {_updates.AvailableVersion} · {_updates.Progress} %";
    }

    private string Footer()
    {
        // Shows the local 24-hour time. For example, a check at 14:05 local time gives "Проверено
        // в 14:05 · " followed by the note.
        return _updates.LastCheckedAt is { } at ? $"Проверено в {at.ToLocalTime():HH:mm} · {FooterNote}" : FooterNote;
    }
}
