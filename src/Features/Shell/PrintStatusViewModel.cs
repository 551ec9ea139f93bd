/*
 * Turns the print queue's state into a status banner with visibility, urgency and text. It applies
 * the state once at construction and again on every queue change, posted to the UI thread.
 * Commands retry the queue or drop stuck jobs after a two-step confirmation. Dispose detaches the
 * queue handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Features.Shell;

public sealed partial class PrintStatusViewModel : ObservableObject, IDisposable
{
    private readonly PrintService _print;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isUrgent;
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _isConfirmingDrop;

    public PrintStatusViewModel(PrintService print)
    {
        _print = print;
        _print.Queue.StateChanged += OnStateChanged;
        // Shows the current state right away instead of waiting for the first change event.
        Apply(_print.Queue.State);
    }

    [RelayCommand]
    private void Retry() =>
        _print.Queue.RetryNow(old => _print.Printers.Find(old.Id) ?? old);

    [RelayCommand]
    private void AskDrop() => IsConfirmingDrop = true;

    [RelayCommand]
    private void CancelDrop() => IsConfirmingDrop = false;

    [RelayCommand]
    private void ConfirmDrop()
    {
        IsConfirmingDrop = false;
        _print.Queue.DropStuck();
    }

    /// <summary>Widoczne ostrzeżenie zamiast cichego domykania okna.</summary>
    public bool WarnBeforeExit()
    {
        // A null notice means there is nothing to warn about, so false is returned and no
        // properties change.
        PrintNotice? notice = PrintNotice.BeforeExit(_print.Queue.State);
        if (notice is null) return false;
        IsVisible = true;
        IsUrgent = notice.Urgent;
        Text = notice.Text;
        return true;
    }

    public void Dispose() => _print.Queue.StateChanged -= OnStateChanged;

    // Zdarzenie kolejki nadchodzi z jej wątków (start robi sam Task.Run).
    // Prezentację domykamy zawsze na wątku UI.
    private void OnStateChanged(PrintQueueState state) =>
        UiThread.Post(() => Apply(_print.Queue.State));

    private void Apply(PrintQueueState state)
    {
        PrintNotice? notice = PrintNotice.Of(state);
        IsVisible = notice is not null;
        IsUrgent = notice?.Urgent == true;
        Text = notice?.Text ?? "";
        // Dropping is only offered while urgent, so any non-urgent state closes an open
        // confirmation.
        if (!IsUrgent) IsConfirmingDrop = false;
    }
}
