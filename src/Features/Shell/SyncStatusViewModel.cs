using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Offline;

namespace EldeVex.Features.Shell;

/// <summary>
/// Связь и очередь отправки: плашка поверх кассы и раздел «Офлайн-данные» в настройках.
/// Операции, которые сервер отверг навсегда, видны строками, пока кассир их не уберёт.
/// </summary>
public sealed partial class SyncStatusViewModel : ObservableObject
{
    private readonly Connectivity _net;
    private readonly Outbox _outbox;

    public SyncStatusViewModel(Connectivity net, Outbox outbox)
    {
        _net = net;
        _outbox = outbox;
        _net.PropertyChanged += (_, e) =>
        {
            // Connectivity may report from another thread, so the refresh is posted to the UI
            // thread.
            if (e.PropertyName == nameof(Connectivity.IsOnline)) Core.Services.UiThread.Post(Refresh);
        };
        // Every change to the queue or the refused list, a flush's included, raises QueueChanged.
        _outbox.QueueChanged += Refresh;
        Refresh();
    }

    public bool IsOffline => _net.IsOffline;

    [ObservableProperty] private int _pendingCount;

    /// <summary>В очереди есть оплата, принятая без связи.</summary>
    [ObservableProperty] private bool _hasOfflineReceipts;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotFlushing))]
    private bool _isFlushing;

    public bool IsNotFlushing => !IsFlushing;

    public ObservableCollection<FailedOperationViewModel> Failed { get; } = new();

    public bool HasStuck => Failed.Count > 0;

    public bool IsSyncBannerVisible => PendingCount > 0 || HasStuck;

    /// <summary>
    /// When anything is pending, exactly one of these is true. Offline, a retry probes first.
    /// Online, the queue is sent directly.
    /// </summary>
    public bool CanRetrySync => IsOffline && PendingCount > 0;

    public bool CanFlushNow => !IsOffline && PendingCount > 0;

    /// <summary>
    /// Example: 3 pending while offline gives "В очереди 3 операции · ждут связи".
    /// </summary>
    public string StatusText => PendingCount == 0
        ? HasStuck ? StuckText : "Всё отправлено на сервер"
        : $"В очереди {PendingCount} {Plural.Pick(PendingCount, "операция", "операции", "операций")}"
          + (IsOffline ? " · ждут связи" : string.Empty);

    /// <summary>
    /// Priority: refused operations, then offline payments, then the general status.
    /// </summary>
    public string SyncBannerText => HasStuck
        ? StuckText
        : HasOfflineReceipts
            ? "Оплаты без связи ещё не отправлены"
            : StatusText;

    /// <summary>
    /// The accusative forms fit "не принял": 1 gives "операцию".
    /// </summary>
    private string StuckText => $"Сервер не принял {Failed.Count} {Plural.Pick(Failed.Count, "операцию", "операции", "операций")}";

    public string SyncBannerDetail => HasStuck
        ? "Посмотреть и убрать их можно в Настройках, раздел «Офлайн-данные»."
        : IsOffline
            ? "Касса работает без связи: всё сохранено и уйдёт на сервер, когда она появится."
            : "Отправляем по порядку.";

    /// <summary>«Повторить»: проверить связь; если она есть, отправить очередь.</summary>
    [RelayCommand]
    private async Task EmptyRetryAsync()
    {
        // Only a successful probe sends the queue. Otherwise nothing changes.
        if (await _net.ProbeAsync()) await FlushNowAsync();
    }

    [RelayCommand]
    private async Task FlushNowAsync()
    {
        IsFlushing = true;
        // The finally resets IsFlushing even when the flush throws, so the flush button comes
        // back.
        try { await _outbox.FlushAsync(); }
        finally { IsFlushing = false; }
    }

    [RelayCommand]
    private void RemoveFromQueue(FailedOperationViewModel row) => _outbox.Forget(row.Id);

    private void Refresh()
    {
        var pending = _outbox.Pending.ToList();
        PendingCount = pending.Count;
        HasOfflineReceipts = pending.Any(op => op.Kind == OutboxKind.PayOrder);
        // Rows are rebuilt from the outbox on every refresh, so they are new instances each time.
        Failed.Clear();
        foreach (var op in _outbox.Failed) Failed.Add(new FailedOperationViewModel(op));
        // These are computed from other state, so they are raised by hand after every refresh.
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(HasStuck));
        OnPropertyChanged(nameof(IsSyncBannerVisible));
        OnPropertyChanged(nameof(CanRetrySync));
        OnPropertyChanged(nameof(CanFlushNow));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SyncBannerText));
        OnPropertyChanged(nameof(SyncBannerDetail));
    }
}
