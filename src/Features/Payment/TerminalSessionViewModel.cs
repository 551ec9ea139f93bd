using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EldeVex.Features.Payment;

// Экран ожидания карты.
public sealed partial class TerminalSessionViewModel : ObservableObject, IDisposable
{
    private readonly DispatcherTimer _clock;
    private readonly DateTimeOffset _deadline;
    private readonly CancellationTokenSource _cancel = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecondsLeftLabel))]
    private int _secondsLeft;

    public TerminalSessionViewModel(string amountFormatted, string provider,
        TimeSpan timeout)
    {
        AmountFormatted = amountFormatted;
        ProviderTitle = TitleOf(provider);
        _deadline = DateTimeOffset.Now + timeout;
        // Rounded up, so a 2.5 s timeout starts at 3 and the label never reads zero while time
        // remains.
        _secondsLeft = (int)Math.Ceiling(timeout.TotalSeconds);

        // Свой таймер: каждый тик пересчитывает остаток от крайнего срока.
        _clock = new DispatcherTimer(
            TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
    }

    // Отменяется явной отменой кассира.
    public CancellationToken Token => _cancel.Token;

    public bool IsCancelRequested => _cancel.IsCancellationRequested;

    public string AmountFormatted { get; }
    public string ProviderTitle { get; }

    // Счётчик живёт рядом с текстом, а не только в полосе прогресса:
    // по нему кассир видит, сколько осталось, без того чтобы следить
    // глазами за уходящей шкалой.
    public string SecondsLeftLabel
        => SecondsLeft > 0 ? $"ещё {SecondsLeft} с" : "время вышло";

    [ObservableProperty]
    private string _status = "Приложите или вставьте карту";

    [ObservableProperty]
    private bool _isCancelEnabled = true;

    [RelayCommand]
    private void Cancel()
    {
        // Ignored after the first cancel and once BeginVerifying has disabled cancelling.
        if (!IsCancelEnabled || _cancel.IsCancellationRequested)
        {
            return;
        }

        // Дважды отменить нельзя.
        IsCancelEnabled = false;
        Status = "Отменяем…";
        // Last step, so the status already reads as cancelling when listeners on Token react.
        _cancel.Cancel();
    }

    // Карта принята или операция подтверждается: отмена больше недоступна.
    public void BeginVerifying(string status)
    {
        // Секунды уже не управляют ожиданием: стоп-кран пропадает.
        _clock.Stop();
        IsCancelEnabled = false;
        Status = status;
    }

    private void Tick()
    {
        // Recomputed from the deadline rather than decremented, so late or skipped ticks cause no
        // drift; 0.2 s left still shows 1.
        var left = (int)Math.Ceiling((_deadline - DateTimeOffset.Now).TotalSeconds);
        SecondsLeft = Math.Max(left, 0);
        if (SecondsLeft == 0)
        {
            _clock.Stop();
        }
    }

    public void Dispose()
    {
        // Stops further ticks once the session is disposed.
        _clock.Stop();
        _cancel.Dispose();
    }

    /// <summary>
    /// Keys match exactly and are case-sensitive; any other provider gets the generic title.
    /// </summary>
    private static string TitleOf(string provider) => provider switch
    {
        "inpas" => "терминал Inpas",
        "sber" => "терминал Сбер",
        "arcus" => "терминал Arcus",
        _ => "терминал"
    };
}
